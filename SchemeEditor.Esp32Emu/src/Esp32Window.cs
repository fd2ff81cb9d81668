/*
 * Shows one WPF window for each emulated ESP32-S3 device and copies that device's state onto the
 * window's controls. The static Attach and Detach methods queue their work on the UI dispatcher.
 * There they find or create the window in a shared dictionary keyed by designator, firmware path
 * and board, then bind or unbind the emulator. A 50 ms dispatcher timer moves queued serial output
 * and notes into per-port buffers and refreshes the status, network text and LED swatches; on
 * CoreS3 it also copies the framebuffer into a bitmap, and it rebuilds the pin rows on every fifth
 * tick. Buttons, typed lines and mouse touches call request methods on whichever emulator is
 * bound, and each one does nothing while none is bound.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using SchemeEditor.Sim.Emu;

namespace SchemeEditor.Esp32Emu
{
    /// <summary>Окно стенда ESP32-S3: ESP32-S3-DevKitC-1 и M5Stack CoreS3. Общие органы — выводы, клавиши,
    /// прошивка; у CoreS3 добавлены экран 320×240 (касание — мышь на экране), карта SD и светодиоды. Одно окно
    /// на устройство.</summary>
    public sealed class Esp32Window : EmuWindow
    {
        /// <summary>
        /// Dictionary key this window was registered under; the Closed handler removes exactly this
        /// entry so a later Attach with the same key builds a fresh window.
        /// </summary>
        private readonly string _key;
        /// <summary>
        /// Fixed at construction; decides whether the screen, the SD folder button and the SD line
        /// in the network text exist, and Bind never rebuilds the layout.
        /// </summary>
        private readonly bool _cores3;
        /// <summary>
        /// Null while no emulator is bound; every handler checks it, and Tick shows the stopped
        /// message instead of reading state.
        /// </summary>
        private EmulatedEsp32 _emu;
        /// <summary>
        /// Created only for CoreS3, so it is touched only inside the _cores3 branches.
        /// </summary>
        private System.Windows.Media.Imaging.WriteableBitmap _bmp;
        /// <summary>
        /// Sequence number of the last frame copied; a frame reporting the same number is skipped,
        /// and since this starts at zero a frame numbered zero is never drawn.
        /// </summary>
        private uint _lastFrame;
        /// <summary>
        /// Counts timer ticks so pins are refreshed on every fifth one, about every 250 ms at the
        /// 50 ms interval.
        /// </summary>
        private int _pinTick;
        internal static readonly System.Windows.Media.Brush Accent = Blue;
        /// <summary>
        /// Shared by all windows and only touched on the UI thread: inside the dispatcher callbacks
        /// of Attach and Detach and in the Closed handler.
        /// </summary>
        private static readonly Dictionary<string, Esp32Window> Open = new Dictionary<string, Esp32Window>();

        public static void Attach(EmulatedEsp32 e)
        {
            // Attach may run on any thread; BeginInvoke defers the work so the dictionary and
            // controls are used only on the UI thread, and without an Application nothing happens.
            var app = Application.Current;
            if (app == null) return;
            app.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Nothing is attached while the main window is missing or hidden, since a new
                // window is owned by it.
                if (app.MainWindow == null || !app.MainWindow.IsVisible) return;
                // An emulator with the same designator, firmware path and board reuses the open
                // window; a change in any of the three opens a separate one.
                string key = e.Designator + "|" + e.FirmwarePath + "|" + e.Board;
                if (!Open.TryGetValue(key, out Esp32Window w)) { w = new Esp32Window(key, e.IsCoreS3) { Owner = app.MainWindow }; Open[key] = w; w.Show(); }
                // Runs for new and reused windows alike, replacing whatever emulator was bound
                // before.
                w.Bind(e);
            }));
        }
        public static void Detach(EmulatedEsp32 e)
        {
            var app = Application.Current;
            if (app == null) return;
            // Unbinds every window showing this emulator, compared by reference; the windows stay
            // open and Tick then shows the stopped message.
            app.Dispatcher.BeginInvoke(new Action(() => { foreach (var w in Open.Values) if (w._emu == e) w.Bind(null); }));
        }

        /// <summary>
        /// Single polling source for the window; started at the end of the constructor and stopped
        /// when the window closes.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        private readonly TextBlock _title = new TextBlock(), _state = new TextBlock(), _notes = new TextBlock(), _net = new TextBlock();
        private readonly TextBox _console = new TextBox(), _input = new TextBox();
        private readonly ComboBox _port = new ComboBox(), _ending = new ComboBox();
        private readonly StackPanel _pins = new StackPanel();
        private readonly Button _power = new Button();
        private readonly System.Windows.Controls.Image _screen = new System.Windows.Controls.Image();
        /// <summary>
        /// Scratch buffer for one 320×240 frame, one uint per pixel in Bgr32 layout, filled by
        /// Frame and pushed into _bmp.
        /// </summary>
        private readonly uint[] _px = new uint[320 * 240];
        /// <summary>
        /// One buffer per serial port in the same order as the six _port entries, so the combo
        /// index is also the port number passed to Send and the key arriving from SerialOut.
        /// </summary>
        private readonly StringBuilder[] _text = { new StringBuilder(), new StringBuilder(), new StringBuilder(), new StringBuilder(), new StringBuilder(), new StringBuilder() };
        private readonly WrapPanel _leds = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        /// <summary>
        /// Text signature of the LEDs last drawn; ShowLeds rebuilds the swatches only when it
        /// changes.
        /// </summary>
        private string _ledKey = "";
        /// <summary>
        /// Note lines shown under the console; Tick keeps only the newest six.
        /// </summary>
        private readonly List<string> _noteLines = new List<string>();
        private readonly FirmwareChooser _chooser = new FirmwareChooser();

        /// <summary>
        /// Builds the whole layout once: controls on top, the pin card docked right, on CoreS3 the
        /// screen docked left, and the console added last so it fills the remaining space.
        /// </summary>
        private Esp32Window(string key, bool cores3)
        {
            _key = key; _cores3 = cores3;
            Title = cores3 ? "M5Stack CoreS3 — эмулятор ESP32-S3" : "ESP32-S3 — эмулятор";
            Width = cores3 ? 1180 : 980; Height = 760;
            Background = Bg; Foreground = Ink; FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var root = new DockPanel { Margin = new Thickness(12) };
            Content = root;

            var head = new StackPanel();
            _title.FontSize = 18; _title.FontWeight = FontWeights.SemiBold;
            _state.Foreground = Dim; _state.Margin = new Thickness(0, 2, 0, 8);
            _net.Foreground = Dim; _net.Margin = new Thickness(0, 0, 0, 8); _net.TextWrapping = TextWrapping.Wrap;
            head.Children.Add(_title); head.Children.Add(_state); head.Children.Add(_net); head.Children.Add(_leds);

            var right = new StackPanel { Width = 660, Margin = new Thickness(16, 0, 0, 0) };
            var topBar = new Grid();
            topBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            topBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(right, 1);
            topBar.Children.Add(head); topBar.Children.Add(right);
            var owner = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            owner.Children.Add(topBar);

            right.Children.Add(Caption("Плата"));
            var brow = new UniformGrid { Columns = 3 };
            brow.Children.Add(MakeButton("Сброс (EN)", () => { if (_emu != null) _emu.RequestReset(); }));
            brow.Children.Add(MakeButton("Перезапустить прошивку", () => { if (_emu != null) _emu.RequestRestart(); }));
            _power.Content = "Выключить"; StyleButton(_power);
            // One button toggles power: when the board is off it calls RequestRestart to switch it
            // on, and Tick keeps the label in step with PoweredOff.
            _power.Click += (s, e) => { if (_emu != null) { if (_emu.PoweredOff) _emu.RequestRestart(); else _emu.RequestPowerOff(); } };
            brow.Children.Add(_power);
            // Clears the buffers of all six ports, not only the one on display.
            brow.Children.Add(MakeButton("Очистить консоль", () => { foreach (var sb in _text) sb.Clear(); _console.Clear(); }));
            // The folder is created first so Explorer opens an existing path, and the path is
            // quoted for spaces; any exception is ignored.
            if (cores3) brow.Children.Add(MakeButton("Папка карты SD", () => { try { Directory.CreateDirectory(Esp32Native.SdFolder); Process.Start("explorer.exe", "\"" + Esp32Native.SdFolder + "\""); } catch { } }));
            brow.Children.Add(MakeButton("Папка прошивок", () => { try { Directory.CreateDirectory(FirmwareFlasher.FirmwareFolder); Process.Start("explorer.exe", "\"" + FirmwareFlasher.FirmwareFolder + "\""); } catch { } }));
            right.Children.Add(brow);

            right.Children.Add(Caption("Прошивка"));
            var boxRow = new Grid { Margin = new Thickness(0, 0, 8, 6) };
            boxRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var prow = new UniformGrid { Columns = 3 };
            // Choosing a list entry passes its path to the bound emulator and refreshes the title;
            // ignored while nothing is bound.
            _chooser.Chosen += path => { if (_emu != null) { _emu.ChooseFirmware(path); ShowTitle(); } };
            boxRow.Children.Add(_chooser.Box);
            prow.Children.Add(MakeButton("Выбрать файл", () =>
            {
                var dlg = new OpenFileDialog { Title = "Файл прошивки", Filter = "Прошивка ESP32-S3 (*.bin;*.elf)|*.bin;*.elf|Все файлы (*.*)|*.*" };
                if (dlg.ShowDialog(this) != true) return;
                try
                {
                    // The picked file is only copied, not started: the list is reloaded and a note
                    // asks the user to choose the copy.
                    string saved = FirmwareFlasher.CopyToEditor(dlg.FileName);
                    LoadFirmwareList();
                    _noteLines.Add("скопировано в папку прошивок: " + Path.GetFileName(saved) + " — выберите в списке, чтобы запустить");
                    // Shows the newest six notes without trimming the list itself; Tick trims it
                    // when new notes arrive.
                    _notes.Text = string.Join("\n", _noteLines.Skip(Math.Max(0, _noteLines.Count - 6)));
                }
                catch (Exception ex) { MessageBox.Show(this, "Не удалось скопировать: " + ex.Message, "Выбрать файл"); }
            }));
            prow.Children.Add(MakeButton("Обновить список", LoadFirmwareList));
            // Hands the dialog the bound emulator's image path, or null when nothing is bound.
            prow.Children.Add(MakeButton("Прошить устройство…", () => new FlashDialog(this, _emu != null ? _emu.ImagePath : null).ShowDialog()));
            right.Children.Add(boxRow); right.Children.Add(prow);

            // Dock order matters in a DockPanel: the top block, pin card and screen must be added
            // before the console, the last child, which takes what is left.
            DockPanel.SetDock(owner, Dock.Top);
            root.Children.Add(owner);

            var pinsCard = CardOf(new ScrollViewer { Content = _pins, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, "Выводы");
            pinsCard.Width = 330; pinsCard.Margin = new Thickness(10, 0, 0, 0);
            DockPanel.SetDock(pinsCard, Dock.Right);
            root.Children.Add(pinsCard);

            if (cores3)
            {
                _bmp = new System.Windows.Media.Imaging.WriteableBitmap(320, 240, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null);
                // Shown at 1.5× (480×360) with nearest-neighbour scaling so pixels stay sharp;
                // TouchAt maps back through ActualWidth and ActualHeight, so the scale can change
                // without breaking touch.
                _screen.Source = _bmp; _screen.Width = 320 * 1.5; _screen.Height = 240 * 1.5;
                _screen.Stretch = System.Windows.Media.Stretch.Fill;
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(_screen, System.Windows.Media.BitmapScalingMode.NearestNeighbor);
                _screen.Cursor = Cursors.Hand;
                _screen.MouseLeftButtonDown += (s, e) => TouchAt(e, true);
                // Dragging with the button held sends repeated touch-down events at the new
                // positions.
                _screen.MouseMove += (s, e) => { if (e.LeftButton == MouseButtonState.Pressed) TouchAt(e, true); };
                _screen.MouseLeftButtonUp += (s, e) => TouchAt(e, false);
                // Leaving the screen while pressed sends a release, so the touch does not stay
                // down after the mouse is gone.
                _screen.MouseLeave += (s, e) => { if (e.LeftButton == MouseButtonState.Pressed) TouchAt(e, false); };
                var screenCard = CardOf(new StackPanel { Children =
                {
                    new Border { Background = System.Windows.Media.Brushes.Black, Padding = new Thickness(6),
                        CornerRadius = new CornerRadius(8), Child = _screen },
                    new TextBlock { Text = "Нажмите на экран мышью — это касание пальцем.",
                        Foreground = Dim, Margin = new Thickness(0, 6, 0, 0) },
                } }, "Экран 320×240");
                screenCard.Margin = new Thickness(0, 0, 10, 0);
                DockPanel.SetDock(screenCard, Dock.Left);
                root.Children.Add(screenCard);
            }

            var com = new DockPanel();
            var comHead = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            // The index order here must match _text and the port numbers the emulator reports.
            foreach (var p in new[] { "UART0 (Serial)", "UART1", "UART2", "USB Serial/JTAG", "USB OTG (CDC)", "USB OTG (CDC 2)" }) _port.Items.Add(p);
            _port.SelectedIndex = 0; _port.Width = 170;
            _port.SelectionChanged += (s, e) => ShowPort();
            DockPanel.SetDock(_port, Dock.Left); comHead.Children.Add(_port);
            com.Children.Add(comHead);
            DockPanel.SetDock(comHead, Dock.Top);
            var send = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            // The order must match the eol array in SendLine; the fourth entry sends no line
            // ending.
            foreach (var e in new[] { "\\n", "\\r\\n", "\\r", "без конца строки" }) _ending.Items.Add(e);
            _ending.SelectedIndex = 0; _ending.Width = 130;
            var sendBtn = MakeButton("Отправить", SendLine);
            DockPanel.SetDock(sendBtn, Dock.Right); DockPanel.SetDock(_ending, Dock.Right); _ending.Margin = new Thickness(6, 0, 6, 0);
            send.Children.Add(sendBtn); send.Children.Add(_ending);
            _input.FontFamily = new System.Windows.Media.FontFamily("Consolas"); _input.FontSize = 13;
            _input.Padding = new Thickness(4);
            // Enter sends the line, and marking it handled stops the TextBox from handling the key
            // itself.
            _input.KeyDown += (s, e) => { if (e.Key == Key.Return) { SendLine(); e.Handled = true; } };
            send.Children.Add(_input);
            DockPanel.SetDock(send, Dock.Bottom);
            com.Children.Add(send);

            _notes.Foreground = Dim; _notes.TextWrapping = TextWrapping.Wrap; _notes.FontSize = 11.5;
            _notes.Margin = new Thickness(0, 6, 0, 0); _notes.MaxHeight = 90;
            DockPanel.SetDock(_notes, Dock.Bottom);
            com.Children.Add(_notes);

            _console.IsReadOnly = true; _console.FontFamily = new System.Windows.Media.FontFamily("Consolas"); _console.FontSize = 13;
            _console.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x12, 0x13, 0x17));
            _console.Foreground = Ink; _console.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _console.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto; _console.TextWrapping = TextWrapping.NoWrap;
            _console.BorderThickness = new Thickness(0);
            com.Children.Add(_console);

            root.Children.Add(CardOf(com, "Консоль прошивки"));

            _timer.Tick += (s, e) => Tick();
            _timer.Start();
            // Closing stops polling and frees the key, so the next Attach for the same device
            // creates a new window.
            Closed += (s, e) => { _timer.Stop(); Open.Remove(_key); };
        }

        /// <summary>
        /// Detach calls this with null: ShowTitle then leaves the old title, and the list is
        /// reloaded with no current source.
        /// </summary>
        private void Bind(EmulatedEsp32 e) { _emu = e; ShowTitle(); LoadFirmwareList(); }

        private void ShowTitle()
        {
            var e = _emu;
            // Trailing slashes are trimmed so a folder source still shows its folder name; a null
            // Source gives an empty name.
            if (e != null) _title.Text = (e.IsCoreS3 ? "M5Stack CoreS3 " : "ESP32-S3-DevKitC-1 ") + e.Designator + " · " + Path.GetFileName((e.Source ?? "").TrimEnd('\\', '/'));
        }

        /// <summary>Касание мышью: координаты с экрана → 320×240.</summary>
        private void TouchAt(MouseEventArgs ev, bool down)
        {
            if (_emu == null) return;
            Point p = ev.GetPosition(_screen);
            // Example: at 480 px display width a click at X = 240 gives 240 × 320 / 480 = 160;
            // clamping keeps edge and leave events inside 0–319 and 0–239.
            int x = (int)(p.X * 320 / _screen.ActualWidth);
            int y = (int)(p.Y * 240 / _screen.ActualHeight);
            _emu.Touch(Math.Max(0, Math.Min(319, x)), Math.Max(0, Math.Min(239, y)), down);
        }

        private void ShowLeds(KeyValuePair<int, uint[]>[] leds)
        {
            // Signature of every group and colour, e.g. key 48 with one LED 0xFF0000 gives
            // "48:FF0000,"; an unchanged signature leaves the swatches alone instead of rebuilding
            // controls 20 times a second.
            var key = new StringBuilder();
            foreach (var g in leds) { key.Append(g.Key).Append(':'); foreach (var c in g.Value) key.Append(c.ToString("X6")).Append(','); }
            if (key.ToString() == _ledKey) return;
            _ledKey = key.ToString(); _leds.Children.Clear();
            foreach (var g in leds)
            {
                _leds.Children.Add(new TextBlock { Text = "G" + g.Key + " ", Foreground = Dim, VerticalAlignment = VerticalAlignment.Center });
                foreach (var c in g.Value)
                {
                    // Colour is read as 0xRRGGBB from the low 24 bits; the byte casts and the
                    // tooltip mask ignore any higher bits.
                    var dot = new Border
                    {
                        Width = 16, Height = 16, Margin = new Thickness(1), CornerRadius = new CornerRadius(3),
                        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)(c >> 16), (byte)(c >> 8), (byte)c)),
                        BorderBrush = Dim, BorderThickness = new Thickness(1),
                        ToolTip = "#" + (c & 0xFFFFFF).ToString("X6"),
                    };
                    _leds.Children.Add(dot);
                }
            }
        }

        private void SendLine()
        {
            if (_emu == null) return;
            // Indexed by the line-ending combo; Math.Max turns a missing selection (-1) into the
            // first entry.
            string[] eol = { "\n", "\r\n", "\r", "" };
            int port = _port.SelectedIndex < 0 ? 0 : _port.SelectedIndex;
            _emu.Send(port, _input.Text + eol[Math.Max(0, _ending.SelectedIndex)]);
            // The echo is added to the local buffer with an arrow and always ends in \n, whatever
            // ending was sent.
            Append(port, "→ " + _input.Text + "\n");
            _input.Clear();
        }

        private void Append(int port, string text)
        {
            var sb = _text[port];
            // Buffers hold bare \n: CRLF becomes LF and a lone CR is dropped, so "ok\r\n" is
            // stored as "ok\n".
            sb.Append(text.Replace("\r\n", "\n").Replace("\r", ""));
            // Past 200000 characters the oldest text is cut to leave the newest 150000, so
            // trimming happens in batches rather than on every append.
            if (sb.Length > 200000) sb.Remove(0, sb.Length - 150000);
            // Only the displayed port writes into the TextBox directly; other ports collect text
            // until they are selected.
            if (port == _port.SelectedIndex)
            {
                _console.AppendText(text.Replace("\r\n", "\n").Replace("\r", "").Replace("\n", Environment.NewLine));
                // When the TextBox grows past the limit it is reloaded from the buffer, which has
                // already been trimmed.
                if (_console.Text.Length > 200000) ShowPort();
                _console.ScrollToEnd();
            }
        }

        private void ShowPort()
        {
            int port = Math.Max(0, _port.SelectedIndex);
            // Replaces the TextBox content with the port's buffer, turning its LF into the
            // platform newline.
            _console.Text = _text[port].ToString().Replace("\n", Environment.NewLine);
            _console.ScrollToEnd();
        }

        /// <summary>Список прошивок из папки прошивок — выбирать прямо в стенде, файл у пользователя только
        /// при «Выбрать файл».</summary>
        private void LoadFirmwareList()
        {
            string folder = FirmwareFlasher.FirmwareFolder;
            var files = new List<string>();
            try
            {
                if (Directory.Exists(folder))
                {
                    foreach (string f in Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories))
                    {
                        string n = Path.GetFileName(f).ToLowerInvariant();
                        // Accepts any .bin except bootloader, partition and boot_app0 images.
                        bool binShape = n.EndsWith(".bin") && !n.EndsWith(".bootloader.bin") && !n.EndsWith(".partitions.bin") && n != "boot_app0.bin";
                        // The path minus its extension; for .merged.bin the whole double suffix is
                        // cut, so …\app.merged.bin gives …\app.
                        string baseLow = n.EndsWith(".merged.bin") ? f.Substring(0, f.Length - ".merged.bin".Length)
                                                                   : f.Substring(0, f.Length - 4);
                        // A plain .bin is skipped when a .merged.bin with the same base exists:
                        // app.bin beside app.merged.bin lists only the merged image.
                        if (binShape && !n.EndsWith(".merged.bin") && File.Exists(baseLow + ".merged.bin")) continue;
                        // An .elf is listed only when neither base.merged.bin nor base.bin exists,
                        // so a binary always wins over its ELF.
                        bool elf = n.EndsWith(".elf") && !File.Exists(baseLow + ".merged.bin") && !File.Exists(baseLow + ".bin");
                        if (!binShape && !elf) continue;
                        // Anything under a folder named cache, at any depth, is left out.
                        if (f.IndexOf(Path.DirectorySeparatorChar + "cache" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        files.Add(f);
                    }
                    // Top-level subfolders holding an .ino sketch are listed as folder entries;
                    // only the subfolder itself is searched for the sketch.
                    foreach (string dir in Directory.GetDirectories(folder))
                        if (Directory.GetFiles(dir, "*.ino").Length > 0) files.Add(dir);
                }
            }
            catch { }
            // The bound emulator's Source is passed along, or null when nothing is bound.
            _chooser.Load(files, folder, _emu != null ? _emu.Source : null);
        }

        private void Tick()
        {
            var e = _emu;
            if (e == null) { _state.Text = "стенд остановлен — пустите стенд (F10)"; _state.Foreground = Dim; return; }
            // At most 400 serial chunks per tick, so a flooding firmware cannot stall the UI
            // thread; the rest waits for later ticks.
            for (int n = 0; n < 400 && e.SerialOut.TryDequeue(out var m); n++) Append(m.Key, m.Value);
            bool anyNote = false;
            // Notes are drained completely each tick, and the list is trimmed only when at least
            // one arrived.
            while (e.Notes.TryDequeue(out var note)) { _noteLines.Add(note); anyNote = true; }
            if (anyNote)
            {
                if (_noteLines.Count > 6) _noteLines.RemoveRange(0, _noteLines.Count - 6);
                _notes.Text = string.Join("\n", _noteLines);
            }
            // Firmware time is shown with three decimals, e.g. 1.25 s appears as "1.250", and the
            // reset count only once it is above zero.
            _state.Text = e.State + " · время прошивки " + e.FirmwareSeconds.ToString("0.000") + " с" +
                          (e.Resets > 0 ? " · перезапусков " + e.Resets : "");
            // Green while running, Accent while the state text starts with "подготов", red
            // otherwise.
            _state.Foreground = e.Running ? Good : e.State.StartsWith("подготов") ? Accent : Bad;
            _power.Content = e.PoweredOff ? "Включить" : "Выключить";
            string wifi = e.NetStatus;
            _net.Text = (_cores3 ? "Карта SD: " + Esp32Native.SdFolder + "\n" : "") + (string.IsNullOrEmpty(wifi) ? "Wi-Fi выключен" : wifi) +
                        (string.IsNullOrEmpty(e.Periphery) ? "" : Environment.NewLine + e.Periphery.Replace("\n", Environment.NewLine));
            ShowLeds(e.LedColors);
            if (_cores3)
            {
                int fw, fh, br; uint seq;
                // A frame is drawn only when it is new and exactly 320×240, the fixed size of _px
                // and _bmp.
                if (e.Frame(_px, out fw, out fh, out br, out seq) && seq != _lastFrame && fw == 320 && fh == 240)
                {
                    _lastFrame = seq;
                    // Stride is 320 × 4 bytes, one row of Bgr32 pixels.
                    _bmp.WritePixels(new Int32Rect(0, 0, 320, 240), _px, 320 * 4, 0);
                    // Brightness is clamped to 0–100 and mapped to opacity 0.25–1, so 0 still
                    // shows a faint image and 50 gives 0.625.
                    _screen.Opacity = 0.25 + 0.75 * Math.Max(0, Math.Min(100, br)) / 100.0;
                }
            }
            // Pin rows refresh only on every fifth tick.
            if (++_pinTick % 5 != 0) return;
            RefreshPins(e);
        }

        private void RefreshPins(EmulatedEsp32 e)
        {
            // Sorted by GPIO for a stable order; rows are reused by index, added when the list is
            // longer than before and removed when it is shorter.
            var list = e.PinList.OrderBy(p => p.Gpio).ToList();
            while (_pins.Children.Count < list.Count) _pins.Children.Add(new TextBlock
            { FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 12.5, Margin = new Thickness(0, 1, 0, 1) });
            while (_pins.Children.Count > list.Count) _pins.Children.RemoveAt(_pins.Children.Count - 1);
            for (int i = 0; i < list.Count; i++)
            {
                var pn = list[i];
                var tb = (TextBlock)_pins.Children[i];
                // The label is padded to four characters so the mode column lines up in the
                // monospaced font.
                string t = pn.Label.PadRight(4) + " " + pn.ModeText;
                double v = e.VoltageAt(pn);
                t += "  " + v.ToString("0.00") + " В";
                if (pn.Title.Length > 0) t += "  · " + pn.Title;
                tb.Text = t;
                // Driven pins use Accent, inputs are dimmed, and all others use the normal ink
                // colour.
                tb.Foreground = pn.Drives ? Accent : pn.Mode == EmuPinMode.Input ? Dim : Ink;
            }
        }
    }
}
