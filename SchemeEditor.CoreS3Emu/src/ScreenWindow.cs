/*
 * Shows one bench window per device, kept in a static map keyed by designator and firmware path,
 * so that a new start reuses the existing window instead of opening a second one. Attach and
 * Detach post their work to the UI dispatcher, which binds or unbinds the emulator through Bind. A
 * 40 ms DispatcherTimer then drives Tick, which pulls the frame, status, USB output, log notes,
 * audio samples and pin readings from the bound emulator and pushes them into the controls. Input
 * flows the other way: screen touches, wired buttons, power, Wi-Fi and USB lines go into the
 * emulator. Human-model controls write through Human(), which falls back to a private model while no
 * emulator is bound, and the speed buttons talk to the active bench controller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using SchemeEditor.Sim;
using SchemeEditor.Sim.Emu;
using SchemeEditor.View.Bench;

namespace SchemeEditor.CoreS3Emu
{
    /// <summary>
    /// Окно прибора CoreS3 на стенде: экран и кнопки прибора, его USB-порт, журнал
    /// и выводы на схеме, Wi-Fi с его адресом, звук в колонки, скорость времени,
    /// тест ночи, стресс-тест схемы и человек у прибора.
    ///
    /// На каждый прибор окно одно. При «Пуске» на стенде оно само показывается
    /// (<see cref="Attach"/>); когда стенд останавливается (<see cref="Detach"/>),
    /// окно остаётся открытым и ждёт нового «Пуска».
    /// </summary>
    public sealed class ScreenWindow : EmuWindow
    {
        /// <summary>
        /// Windows keyed by designator plus firmware path; it is read and changed only inside
        /// dispatcher callbacks and window events, all on the UI thread.
        /// </summary>
        private static readonly Dictionary<string, ScreenWindow> Open = new Dictionary<string, ScreenWindow>();
        private static readonly Brush Accent = Blue;

        /// <summary>
        /// Key under which this window sits in Open; the Closed handler removes it, so the next
        /// Attach for the same device builds a fresh window.
        /// </summary>
        private readonly string _key;
        /// <summary>
        /// Emulator the window shows; Detach does not clear it (only _detached is set), so Human() and
        /// the control buttons still target the last device until a new one is bound.
        /// </summary>
        private EmulatedCoreS3 _emu;
        /// <summary>
        /// Set by Bind(null); while true, Tick returns at once, but the buttons still act on _emu.
        /// </summary>
        private bool _detached;
        /// <summary>
        /// Wi-Fi state as the window shows it; the night test gets it as a lambda, so it reads this
        /// field at each call rather than a copy taken at start.
        /// </summary>
        private bool _wifiOn;
        /// <summary>
        /// True while the left button is held on the screen, so MouseMove reports drags only during
        /// a touch.
        /// </summary>
        private bool _down;
        /// <summary>
        /// Emulator whose wired buttons are currently built; Tick rebuilds them when a different
        /// bound emulator reports its buttons ready.
        /// </summary>
        private EmulatedCoreS3 _buttonsOf;
        /// <summary>
        /// Enabled by StressTick once a run has ended and left a report path.
        /// </summary>
        private Button _stressReport;

        /// <summary>
        /// Builds the layout: the device screen and status line on the left, and tabs for controls,
        /// the human model and debugging on the right. The panel builders also fill fields that
        /// Tick later updates, such as hint texts and the speed button list.
        /// </summary>
        private ScreenWindow(string key)
        {
            _key = key;
            Title = "Прибор на стенде — CoreS3";
            Width = 1240;
            Height = 640;
            MinHeight = 600;
            WindowStartupLocation = WindowStartupLocation.Manual;
            FontSize = 13;

            var root = new Grid { Margin = new Thickness(14) };
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var left = new StackPanel();
            left.Children.Add(ScreenFrame());
            // _status is created by its field initializer, so it already exists here; Bind and
            // Tick write its text.
            left.Children.Add(_status);
            Grid.SetColumn(left, 0);
            root.Children.Add(left);

            var right = new StackPanel { Margin = new Thickness(4, 0, 4, 8) };
            // тест ночи и стресс первыми: это и есть то, ради чего окно держат открытым
            right.Children.Add(Section("Тест ночи", TestPanel()));
            right.Children.Add(Section("Стресс-тест схемы", StressPanel()));
            right.Children.Add(Section("Прибор", PowerPanel()));
            right.Children.Add(Section("Кнопки прибора", DeviceButtonsPanel()));
            right.Children.Add(Section("Wi-Fi прибора", WifiPanel()));
            right.Children.Add(Section("Время", SpeedPanel()));
            right.Children.Add(BottomRow());

            // всё управление стендом собрано во вкладках рядом с прибором
            var manual = new TabControl { Margin = new Thickness(14, 0, 0, 0), Background = Card, BorderThickness = new Thickness(0) };
            manual.Items.Add(new TabItem
            {
                Header = "Управление",
                Content = new ScrollViewer { Content = right, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
            });
            manual.Items.Add(new TabItem { Header = "Человек у прибора", Content = HumanPanel() });
            manual.Items.Add(new TabItem { Header = "Для отладки", Content = DebugPanel() });

            Grid.SetColumn(manual, 1);
            root.Children.Add(manual);
            Content = root;

            // Starts with the off text, so the Wi-Fi line is never blank before the first USB
            // marker arrives.
            SetWifi(false);
            // The timer runs for the window's whole life, even without an emulator; in that case
            // Tick returns at once.
            _timer.Tick += (a, b) => Tick();
            _timer.Start();
            // On close the timer stops, the audio output is disposed and the key is freed, so a
            // later Attach for the same device opens a new window.
            Closed += (a, b) =>
            {
                _timer.Stop();
                _audio.Dispose();
                Open.Remove(_key);
            };
        }

        /// <summary>Показать окно прибора и привязать его к запущенному стенду.</summary>
        public static void Attach(EmulatedCoreS3 e)
        {
            // The work is posted with BeginInvoke, so it runs on the UI thread whichever thread
            // calls Attach, and Attach returns before the window appears; without an application
            // nothing happens.
            Application app = Application.Current;
            if (app == null) return;
            app.Dispatcher.BeginInvoke(new Action(() =>
            {
                // No window is created or bound while the main window is missing or hidden; the
                // emulator then simply goes unshown.
                if (app.MainWindow == null || !app.MainWindow.IsVisible) return;
                // The same designator with another firmware path gets its own window: one
                // designator run from two firmware folders gives two keys and two windows.
                string key = e.Designator + "|" + e.FirmwarePath;
                ScreenWindow w;
                if (!Open.TryGetValue(key, out w))
                {
                    w = new ScreenWindow(key) { Owner = app.MainWindow };
                    Open[key] = w;
                    w.Show();
                }
                // Binding runs for both new and reused windows, so a restart hands the existing
                // window the new emulator.
                w.Bind(e);
            }));
        }

        /// <summary>Отвязать окна от остановленного стенда.</summary>
        public static void Detach(EmulatedCoreS3 e)
        {
            Application app = Application.Current;
            if (app == null) return;
            app.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Only windows bound to this exact emulator instance are detached; a window
                // already rebound to a newer run keeps it.
                foreach (ScreenWindow w in Open.Values)
                    if (w._emu == e) w.Bind(null);
            }));
        }

        // ===== экран =====

        private readonly WriteableBitmap _bmp = new WriteableBitmap(320, 240, 96, 96, PixelFormats.Bgra32, null);
        /// <summary>
        /// Pixel buffer that emu.Frame fills before Tick copies it into _bmp; Tick uses a fixed
        /// stride of 320 * 4 bytes per row.
        /// </summary>
        private readonly uint[] _px = new uint[320 * 240];
        private readonly Image _screen = new Image();
        /// <summary>
        /// Black overlay whose opacity models the backlight level and full blackout; it is not
        /// hit-testable, so clicks still reach the screen box.
        /// </summary>
        private readonly Rectangle _dim = new Rectangle { Fill = Brushes.Black, IsHitTestVisible = false };
        /// <summary>
        /// Shown over the overlay when the screen sleeps or the device is off; Tick swaps its text
        /// between those two cases.
        /// </summary>
        private readonly TextBlock _sleepText = new TextBlock
        {
            Text = "экран погас — коснитесь его мышью",
            Foreground = Brushes.Gray,
            FontSize = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        private readonly TextBlock _status = new TextBlock
        {
            FontSize = 14, Margin = new Thickness(2, 8, 0, 0), TextWrapping = TextWrapping.Wrap
        };
        /// <summary>
        /// Filled by MakeDeviceButtons with one button per wired button of the emulator.
        /// </summary>
        private readonly WrapPanel _deviceButtons = new WrapPanel();
        private readonly TextBlock _buttonsHint = new TextBlock
        {
            Foreground = Dim, Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap
        };
        private readonly TextBlock _wifiText = new TextBlock
        {
            FontSize = 14, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        private string _address = "";

        // ===== звук и прочее =====

        private readonly CheckBox _sound = new CheckBox
        {
            Content = "звук прибора в колонки", IsChecked = true, Foreground = Ink,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0)
        };
        /// <summary>
        /// Read-only monospaced boxes for USB traffic, log and pin table; Append trims the first
        /// two, and Tick rewrites the pin table whole.
        /// </summary>
        private readonly TextBox _usb = Mono();
        private readonly TextBox _log = Mono();
        private readonly TextBox _pins = Mono();
        private readonly TextBox _input = new TextBox { MinWidth = 200 };
        /// <summary>
        /// 40 ms gives about 25 refreshes a second, and every emulator queue is drained on each
        /// tick.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
        private readonly EmuAudio _audio = new EmuAudio();

        // Пока окно без стенда, настройки человека пишутся в отдельный объект.
        private readonly HumanModel _standaloneHuman = new HumanModel();

        // тест ночи
        private readonly NightTest _test = new NightTest();
        /// <summary>
        /// Shows the night test status; Tick colours it Good once the status starts with the
        /// finished text.
        /// </summary>
        private readonly TextBlock _testText = new TextBlock
        {
            FontSize = 14, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap, Foreground = Accent
        };
        // стресс-тест схемы
        private readonly StressTest _stress = new StressTest();
        /// <summary>
        /// Holds the description until the first stress status arrives, then the run headline.
        /// </summary>
        private readonly TextBlock _stressText = new TextBlock
        {
            FontSize = 14, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap
        };
        private readonly TextBlock _stressList = new TextBlock
        {
            FontSize = 13, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap
        };
        /// <summary>
        /// Last text pushed to the stress labels, so StressTick touches the controls only when the
        /// status or a case line changes.
        /// </summary>
        private string _stressShown = "";

        // ===== время прибора и такт вычислителя =====

        private readonly List<KeyValuePair<Button, double>> _speedButtons = new List<KeyValuePair<Button, double>>();
        private readonly TextBlock _rateText = new TextBlock
        {
            Foreground = Dim, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap
        };
        /// <summary>
        /// Smoothed emulation rate for _rateText; 0 means nothing is shown, and the next real value
        /// is taken as is.
        /// </summary>
        private double _rateSmooth;

        // пока кнопку прибора на стенде держат мышью, время прибора идёт как
        // обычное; NaN — прежняя скорость не запомнена
        private double _speedBeforePress = double.NaN;
        private DispatcherTimer _restoreTimer;

        // ===== вкладка «Человек у прибора» =====

        private readonly TextBlock _humanNow = new TextBlock
        {
            FontSize = 14, Foreground = Accent, TextWrapping = TextWrapping.Wrap
        };

        /// <summary>Экран прибора 320×240, увеличенный вдвое; касания мышью идут в прибор.</summary>
        private UIElement ScreenFrame()
        {
            // The 320×240 bitmap is drawn at twice its size; TouchAt halves mouse positions back
            // to device pixels.
            _screen.Source = _bmp;
            _screen.Width = 320 * 2;
            _screen.Height = 240 * 2;
            // Nearest-neighbour scaling keeps each device pixel a sharp 2×2 block instead of
            // blurring it.
            RenderOptions.SetBitmapScalingMode(_screen, BitmapScalingMode.NearestNeighbor);

            var box = new Grid { Width = 320 * 2, Height = 240 * 2, Cursor = Cursors.Hand, ToolTip = "Экран прибора — касайтесь мышью" };
            box.Children.Add(_screen);
            // Children stack in order: image, dim overlay, then the sleep text on top.
            box.Children.Add(_dim);
            box.Children.Add(_sleepText);
            // Capturing the mouse keeps move and release events coming even when the pointer
            // leaves the box, so the device still receives the end of the touch.
            box.MouseLeftButtonDown += (s, a) =>
            {
                _down = true;
                box.CaptureMouse();
                TouchAt(a.GetPosition(box), true);
            };
            // Drags report a held touch at each new position.
            box.MouseMove += (s, a) => { if (_down) TouchAt(a.GetPosition(box), true); };
            box.MouseLeftButtonUp += (s, a) =>
            {
                _down = false;
                box.ReleaseMouseCapture();
                // The release is sent at its own position with down set to false.
                TouchAt(a.GetPosition(box), false);
            };

            return new Border
            {
                Child = box,
                Background = Brushes.Black, CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14),
                BorderBrush = new SolidColorBrush(Color.FromRgb(74, 78, 88)), BorderThickness = new Thickness(2)
            };
        }

        /// <summary>
        /// Wraps a panel in a titled card; every block on the control tab goes through it.
        /// </summary>
        private static UIElement Section(string title, UIElement body)
        {
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6)
            });
            stack.Children.Add(body);
            return new Border
            {
                Child = stack, Background = Card, CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12), Margin = new Thickness(0, 10, 0, 0)
            };
        }

        private UIElement DeviceButtonsPanel()
        {
            var stack = new StackPanel { Children = { _deviceButtons } };
            // Placeholder text until Tick sees the emulator's buttons ready and MakeDeviceButtons
            // replaces it.
            _buttonsHint.Text = "Кнопки появятся, когда прибор включится.";
            stack.Children.Add(_buttonsHint);
            return stack;
        }

        /// <summary>Прогон теста ночи из окна стенда.</summary>
        private UIElement TestPanel()
        {
            var stack = new StackPanel();
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            Button start = new Button
            {
                Content = "▶  Прогнать тест ночи (8 часов)",
                Padding = new Thickness(18, 9, 18, 9), FontSize = 15, FontWeight = FontWeights.SemiBold,
                Background = new SolidColorBrush(Color.FromRgb(58, 110, 200)), Foreground = Brushes.White
            };
            start.Click += (a, b) =>
            {
                // Ignored without a bound emulator or while a test is already active; the lambda
                // lets the test read the window's Wi-Fi flag as it changes.
                if (_emu != null && !_test.Active) _test.Start(_emu, () => _wifiOn);
            };
            Button stop = Big("Остановить тест");
            stop.Margin = new Thickness(8, 0, 0, 0);
            stop.Click += (a, b) => _test.Stop();
            row.Children.Add(start);
            row.Children.Add(stop);
            stack.Children.Add(row);
            _testText.Text = "Сам включит прибор и Wi-Fi, откроет программу Онейрографа, начнёт ночь, промотает 8 часов сна (около минуты) и сохранит ночь в архив.";
            _testText.Foreground = Dim;
            stack.Children.Add(_testText);
            return stack;
        }

        private UIElement StressPanel()
        {
            var stack = new StackPanel();
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            Button start = new Button
            {
                Content = "⚡  Стресс-тест схемы",
                Padding = new Thickness(18, 9, 18, 9), FontSize = 15, FontWeight = FontWeights.SemiBold,
                Background = new SolidColorBrush(Color.FromRgb(178, 74, 42)), Foreground = Brushes.White
            };
            // Needs a bound emulator; everything else about the run is left to StressTest.
            start.Click += (s, a) => { if (_emu != null) _stress.Start(_emu); };
            _stressReport = Big("Открыть итог");
            _stressReport.Margin = new Thickness(8, 0, 0, 0);
            _stressReport.IsEnabled = false;
            _stressReport.Click += (s, a) =>
            {
                // Opens the report in notepad.exe if the file exists, otherwise the run folder in
                // explorer.exe, and does nothing if neither exists; paths are quoted so spaces
                // survive.
                if (File.Exists(_stress.ReportPath))
                    System.Diagnostics.Process.Start("notepad.exe", "\"" + _stress.ReportPath + "\"");
                else if (Directory.Exists(_stress.Folder))
                    System.Diagnostics.Process.Start("explorer.exe", "\"" + _stress.Folder + "\"");
            };
            row.Children.Add(start);
            row.Children.Add(_stressReport);
            stack.Children.Add(row);
            _stressText.Text = "Прогонит сохранённую схему в 9 тяжёлых режимах: всё на полную, кнопки зажаты и дребезжат, питание на краях (USB или батарея — что стоит на схеме), жара и холод, мусор в порт. Около минуты; окно прибора при этом не трогается.";
            _stressText.Foreground = Dim;
            _stressList.Foreground = Ink;
            stack.Children.Add(_stressText);
            stack.Children.Add(_stressList);
            return stack;
        }

        /// <summary>Итоги уже сыгранных режимов по ходу теста.</summary>
        private void StressTick()
        {
            // An empty status means no run has reported yet, so the labels keep their description.
            string head = _stress.Status;
            if (head.Length == 0) return;
            var sb = new StringBuilder();
            // Iterates over an array copy of Cases, not the list itself.
            foreach (var c in _stress.Cases.ToArray())
            {
                // When Level is above 0 and there is at least one issue, the first issue is shown,
                // otherwise the summary; for example, Level 2 with three issues shows the first
                // issue followed by «(и ещё 2)».
                string main = c.Level > 0 && c.Issues.Count > 0 ? c.Issues[0] : c.Summary;
                // A negative Level prints only the mark and the name, with no dash and no text.
                sb.AppendLine(StressTest.Mark(c.Level) + "  " + c.Name
                              + (c.Level >= 0 ? " — " + main + (c.Level > 0 && c.Issues.Count > 1 ? " (и ещё " + (c.Issues.Count - 1) + ")" : "") : ""));
            }
            string shown = head + "\n" + sb;
            // Comparing the whole text keeps the labels from being reset on every 40 ms tick when
            // nothing changed.
            if (shown == _stressShown) return;
            _stressShown = shown;
            _stressText.Text = head;
            // Colour: Good when the headline contains both «все» and «чисто», Accent when it
            // starts with the finished text, otherwise Ink.
            _stressText.Foreground = head.Contains("все") && head.Contains("чисто") ? Good : head.StartsWith("Стресс-тест закончен", StringComparison.Ordinal) ? Accent : Ink;
            _stressList.Text = sb.ToString().TrimEnd();
            // The report button is enabled only after the run stops and a report path is set.
            _stressReport.IsEnabled = !_stress.Active && _stress.ReportPath.Length > 0;
        }

        private UIElement PowerPanel()
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            Button on = Big("Включить");
            // Turning on is a restart request; the resulting state changes show up in Tick.
            on.Click += (a, b) => { if (_emu != null) _emu.RequestRestart(); };
            Button off = Big("Выключить");
            off.Margin = new Thickness(8, 0, 0, 0);
            off.Click += (a, b) =>
            {
                if (_emu != null) _emu.RequestPowerOff();
                // Wi-Fi is marked off at once, without waiting for a USB marker that Tick would
                // see.
                SetWifi(false);
            };
            row.Children.Add(on);
            row.Children.Add(off);
            return row;
        }

        private UIElement WifiPanel()
        {
            var stack = new StackPanel();
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            Button connect = Big("Подключить Wi-Fi");
            // Wi-Fi is switched by a command line sent over the emulated USB port; the window's
            // Wi-Fi text changes only when Tick finds the reply markers in the USB output.
            connect.Click += (a, b) => { if (_emu != null) _emu.UsbSend("WIFI,ON\n"); };
            Button disconnect = Big("Отключить Wi-Fi");
            disconnect.Margin = new Thickness(8, 0, 0, 0);
            disconnect.Click += (a, b) => { if (_emu != null) _emu.UsbSend("WIFI,OFF\n"); };
            row.Children.Add(connect);
            row.Children.Add(disconnect);
            stack.Children.Add(row);
            _wifiText.Margin = new Thickness(0, 6, 0, 0);
            stack.Children.Add(_wifiText);
            return stack;
        }

        private UIElement SpeedPanel()
        {
            var stack = new StackPanel();
            var row = new WrapPanel();
            // Each speed carries its own step dt, the two fastest also pass coarse, and
            // PositiveInfinity is the value behind the fastest button.
            AddSpeed(row, "Обычное время", 1, 0.0001, false);
            AddSpeed(row, "×10", 10, 0.002, false);
            AddSpeed(row, "×100", 100, 0.02, true);
            AddSpeed(row, "Вся ночь — как можно быстрее", double.PositiveInfinity, 0.02, true);
            stack.Children.Add(row);
            stack.Children.Add(_rateText);
            return stack;
        }

        /// <summary>
        /// The speed is stored with its button, so ShowSpeed can highlight the one equal to the
        /// bench's current speed.
        /// </summary>
        private void AddSpeed(Panel row, string text, double speed, double dt, bool coarse)
        {
            var button = new Button
            {
                Content = text, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 8), FontSize = 14
            };
            button.Click += (a, b) =>
            {
                BenchController bench = BenchController.Active;
                // Without an active bench the click does nothing.
                if (bench != null) bench.RequestSpeed(speed, dt, coarse);
            };
            _speedButtons.Add(new KeyValuePair<Button, double>(button, speed));
            row.Children.Add(button);
        }

        private void ShowSpeed()
        {
            BenchController bench = BenchController.Active;
            // Without a bench, speed 1 is assumed, which highlights the normal-time button.
            double speed = bench != null ? bench.Speed : 1;
            foreach (KeyValuePair<Button, double> pair in _speedButtons)
            {
                // Exact equality: only a button whose stored value equals bench.Speed is marked.
                bool current = pair.Value == speed;
                pair.Key.FontWeight = current ? FontWeights.Bold : FontWeights.Normal;
                pair.Key.BorderBrush = current ? Accent : null;
                pair.Key.BorderThickness = new Thickness(current ? 2 : 1);
            }

            BenchSnapshot snap = bench != null ? bench.Latest : null;
            // The rate counts only while the latest snapshot is transient and not paused;
            // otherwise it is 0 and the text falls back to the plain line.
            double rate = snap != null && snap.Transient && !snap.Paused ? snap.Rate : 0;
            // A start from 0, or a change of more than 1.6× either way, resets the average. For
            // example, with a smoothed 100, a new 170 jumps straight to 170, while 150 moves it 2%
            // of the gap, to 101.
            bool jump = _rateSmooth <= 0 || rate > _rateSmooth * 1.6 || rate < _rateSmooth / 1.6;
            _rateSmooth = rate <= 0 ? 0 : jump ? rate : _rateSmooth + (rate - _rateSmooth) * 0.02;
            // Rounded to tenths below 1.5, to whole numbers below 10, and to the nearest 5 above
            // that; for example, 0.96 shows 1.0, 7.4 shows 7 and 137 shows 135.
            double shown = _rateSmooth < 1.5 ? Math.Round(_rateSmooth, 1)
                : _rateSmooth < 10 ? Math.Round(_rateSmooth)
                : Math.Round(_rateSmooth / 5) * 5;

            // A zero or negative shown rate (stopped, paused or not transient) leaves only the
            // plain line.
            if (shown <= 0)
            {
                _rateText.Text = "Программа Онейрографа по Wi-Fi идёт в том же времени, что и прибор.";
                return;
            }
            // Seconds an 8-hour night takes at this rate: ×100 gives 288 s, shown as 5 min, and
            // ×500 gives 57.6 s, shown as 58 s.
            double night = 8 * 3600 / shown;
            // The night estimate is added only above 1.5; at lower rates just the rate is shown,
            // with one decimal.
            _rateText.Text = "Сейчас время прибора идёт ×" + shown.ToString(shown < 1.5 ? "0.0" : "0")
                             + (shown > 1.5
                                 ? " — ночь в 8 часов пройдёт примерно за " + (night < 90 ? night.ToString("0") + " с" : (night / 60).ToString("0") + " мин")
                                 : "")
                             + ". Программа Онейрографа по Wi-Fi идёт так же.";
        }

        private UIElement BottomRow()
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            Button sd = Big("Карта памяти прибора…");
            sd.Click += (a, b) =>
            {
                if (_emu == null) return;
                // The memory card is an «sd» folder inside the emulator's data directory; it is
                // created if missing, so explorer.exe has a folder to open.
                string folder = System.IO.Path.Combine(_emu.DataDir, "sd");
                Directory.CreateDirectory(folder);
                System.Diagnostics.Process.Start("explorer.exe", "\"" + folder + "\"");
            };
            row.Children.Add(sd);
            row.Children.Add(_sound);
            return row;
        }

        private static Button Big(string text)
        {
            return new Button { Content = text, Padding = new Thickness(14, 6, 14, 6), FontSize = 14 };
        }

        private UIElement HumanPanel()
        {
            var stack = new StackPanel { Margin = new Thickness(14) };

            var cycles = new RadioButton
            {
                Content = "Спит циклами, как ночью: засыпает ~8 мин, дальше лёгкий → глубокий → фаза сновидений, по 90 минут",
                IsChecked = true, Foreground = Ink, Margin = new Thickness(0, 0, 0, 4)
            };
            var manual = new RadioButton
            {
                Content = "Всё время одинаково — как задано ползунками ниже",
                Foreground = Ink, Margin = new Thickness(0, 0, 0, 8)
            };
            // Every human control writes through Human(), so changes made while no emulator is bound
            // land in _standaloneHuman.
            cycles.Checked += (a, b) => Human().Scenario = HumanScenario.SleepCycles;
            manual.Checked += (a, b) => Human().Scenario = HumanScenario.Manual;
            stack.Children.Add(cycles);
            stack.Children.Add(manual);

            var beside = new CheckBox
            {
                Content = "прибор лежит рядом на матрасе — на теле только электроды ЭКГ и пульсометр (дыхание — по пульсу)",
                Foreground = Ink, Margin = new Thickness(0, 0, 0, 8)
            };
            // The box is inverted relative to OnBody: checked means the device lies beside the
            // sleeper, so OnBody becomes false.
            beside.Checked += (a, b) => Human().OnBody = false;
            beside.Unchecked += (a, b) => Human().OnBody = true;
            stack.Children.Add(beside);

            _humanNow.Margin = new Thickness(0, 0, 0, 8);
            stack.Children.Add(_humanNow);

            var lucid = new Button
            {
                Content = "Осознанный сигнал — два глубоких вдоха",
                Padding = new Thickness(14, 6, 14, 6), FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 12)
            };
            lucid.Click += (a, b) => Human().LucidSignal();
            stack.Children.Add(lucid);

            var answers = new CheckBox
            {
                Content = "сам отвечает на подсказки прибора: 1-я и 2-я фаза сновидений — спит дальше, 3-я — просыпается, с 4-й — осознанный сигнал",
                IsChecked = true, Foreground = Ink, Margin = new Thickness(0, 0, 0, 12)
            };
            answers.Checked += (a, b) => Human().AnswersCues = true;
            answers.Unchecked += (a, b) => Human().AnswersCues = false;
            stack.Children.Add(answers);

            stack.Children.Add(new TextBlock
            {
                Text = "Пульс бодрствования задаётся в панели стенда редактора; во сне он ниже, в фазе сновидений — чуть выше, на вдохе чаще. Ползунки ниже — дыхание бодрствования (во сне от него считаются стадии).",
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12), Foreground = Dim
            });

            // Each slider starts from the model's value read through Human() when the tab is built and
            // writes back on every change; for example, breath rate ranges from 4 to 30 a minute.
            stack.Children.Add(Slider("Дышит, вдохов в минуту", 4, 30, () => Human().BreathRate, v => Human().BreathRate = v, "0"));
            stack.Children.Add(Slider("Глубина дыхания", 0, 1, () => Human().BreathDepth, v => Human().BreathDepth = v, "0.00"));
            stack.Children.Add(Slider("Ворочается (0 — лежит тихо)", 0, 1, () => Human().Motion, v => Human().Motion = v, "0.00"));
            stack.Children.Add(Slider("Шум в комнате, дБ", 15, 70, () => Human().RoomDb, v => Human().RoomDb = v, "0"));

            var snore = new CheckBox { Content = "храпит", Foreground = Ink, Margin = new Thickness(0, 10, 0, 0) };
            snore.Checked += (a, b) => Human().Snore = true;
            snore.Unchecked += (a, b) => Human().Snore = false;
            stack.Children.Add(snore);

            var sdCard = new CheckBox
            {
                Content = "в приборе есть карта памяти (прибор проверяет её при включении)",
                IsChecked = true, Foreground = Ink, Margin = new Thickness(0, 10, 0, 0)
            };
            sdCard.Checked += (a, b) => Human().SdCard = true;
            sdCard.Unchecked += (a, b) => Human().SdCard = false;
            stack.Children.Add(sdCard);

            return new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        private UIElement DebugPanel()
        {
            var tabs = new TabControl { Margin = new Thickness(6) };
            // The pins tab comes first; Tick rewrites its text only when the table changes.
            tabs.Items.Add(new TabItem { Header = "Выводы", Content = _pins });

            var usb = new DockPanel();
            var inputRow = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var send = new Button { Content = "Отправить", Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(6, 0, 0, 0) };
            DockPanel.SetDock(send, Dock.Right);
            inputRow.Children.Add(send);
            // The send button is docked right before the input box is added, so the box fills the
            // rest of the row; the row docks to the bottom, and _usb, added last, fills the
            // remaining space.
            inputRow.Children.Add(_input);
            DockPanel.SetDock(inputRow, Dock.Bottom);
            usb.Children.Add(inputRow);
            usb.Children.Add(_usb);
            send.Click += (a, b) => SendLine();
            // Return in the input box sends the line just like the button does.
            _input.KeyDown += (s, a) => { if (a.Key == Key.Return) SendLine(); };

            tabs.Items.Add(new TabItem { Header = "Порт USB", Content = usb });
            tabs.Items.Add(new TabItem { Header = "Журнал", Content = _log });
            return tabs;
        }

        private static TextBox Mono()
        {
            // Read-only, unwrapped monospaced boxes, so the padded pin table columns line up.
            return new TextBox
            {
                IsReadOnly = true, FontFamily = new FontFamily("Consolas"), FontSize = 12,
                TextWrapping = TextWrapping.NoWrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                Background = new SolidColorBrush(Color.FromRgb(20, 21, 25)), Foreground = Ink,
                BorderThickness = new Thickness(0)
            };
        }

        /// <summary>
        /// Human model that the controls edit: the bound emulator's, or _standaloneHuman while none has been
        /// bound yet. Since Detach keeps _emu, edits after a stop still go to the stopped
        /// emulator's model.
        /// </summary>
        private HumanModel Human()
        {
            return _emu == null ? _standaloneHuman : _emu.Human;
        }

        /// <summary>
        /// Builds a caption and slider pair; the caption shows the value in fmt and is refreshed
        /// after each call to set.
        /// </summary>
        private UIElement Slider(string caption, double min, double max, Func<double> get, Action<double> set, string fmt)
        {
            var stack = new StackPanel { Margin = new Thickness(0, 6, 0, 6) };
            var text = new TextBlock { FontSize = 14 };
            // Value is set in the initializer, before ValueChanged is hooked, so building the
            // slider does not write back into the model.
            var slider = new System.Windows.Controls.Slider { Minimum = min, Maximum = max, Value = get() };
            Action show = () => text.Text = caption + ": " + slider.Value.ToString(fmt);
            slider.ValueChanged += (a, b) =>
            {
                set(slider.Value);
                show();
            };
            show();
            stack.Children.Add(text);
            stack.Children.Add(slider);
            return stack;
        }

        /// <summary>
        /// Rebuilds the wired-button row for an emulator; Tick calls it once per emulator whose
        /// buttons are ready.
        /// </summary>
        private void MakeDeviceButtons(EmulatedCoreS3 e)
        {
            _buttonsOf = e;
            _deviceButtons.Children.Clear();
            foreach (EmulatedCoreS3.WiredButton wired in e.Buttons)
            {
                // The GPIO is copied into a local, so each button's handlers capture their own
                // pin.
                int gpio = wired.Pin.Gpio;
                var btn = new Button
                {
                    Content = wired.Title, Padding = new Thickness(18, 10, 18, 10), Margin = new Thickness(0, 0, 8, 8),
                    FontSize = 15, ToolTip = wired.Part + ", провод " + wired.Pin.Label
                };
                // The preview handlers hold the pin for as long as the mouse is down and mark the
                // events handled; capture keeps the release coming even if the pointer slides off
                // the button.
                btn.PreviewMouseLeftButtonDown += (s, a) =>
                {
                    btn.CaptureMouse();
                    if (_restoreTimer != null) _restoreTimer.Stop();
                    // Time is first brought back to normal speed, so a press made during fast time
                    // lasts as long on the device as under the mouse.
                    SlowDownForPress();
                    if (_emu != null) _emu.Hold(gpio, true);
                    a.Handled = true;
                };
                btn.PreviewMouseLeftButtonUp += (s, a) =>
                {
                    btn.ReleaseMouseCapture();
                    if (_emu != null) _emu.Hold(gpio, false);
                    // Speed is restored 800 ms after release, not at once.
                    RestoreSpeedLater();
                    a.Handled = true;
                };
                btn.Click += (a, b) => { if (_emu != null) _emu.PressFor(gpio, 0.3); };
                _deviceButtons.Children.Add(btn);
            }
            // The hint depends on the button count: with zero buttons it says the schematic has
            // none.
            _buttonsHint.Text = e.Buttons.Count == 0
                ? "На схеме у прибора нет кнопок."
                : "Кнопка нажата, пока держите её мышью — долгое нажатие так же, как пальцем.";
        }

        /// <summary>
        /// Remembers the bench speed and switches to normal time. It is skipped without a bench, at
        /// normal speed already, or while an earlier speed is still remembered, so a second press
        /// does not overwrite the first saved value.
        /// </summary>
        private void SlowDownForPress()
        {
            BenchController bench = BenchController.Active;
            if (bench == null || bench.Speed == 1 || !double.IsNaN(_speedBeforePress)) return;
            _speedBeforePress = bench.Speed;
            bench.RequestSpeed(1, 0.0001);
        }

        private void RestoreSpeedLater()
        {
            // Nothing was saved when the press did not slow time, so there is nothing to restore.
            if (double.IsNaN(_speedBeforePress)) return;
            double back = _speedBeforePress;
            // A one-shot timer that stops itself on its first tick; the saved speed is cleared
            // only then, so a press within those 800 ms still finds it set and keeps the original
            // value.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
            _restoreTimer = timer;
            timer.Tick += (a, b) =>
            {
                timer.Stop();
                _speedBeforePress = double.NaN;
                BenchController bench = BenchController.Active;
                // dt and coarse are rebuilt from the speed: 100 and above, infinity included, gets
                // 0.02 and coarse, and anything else gets 0.002. The saved speed is never 1,
                // because SlowDownForPress skips normal time.
                if (bench != null) bench.RequestSpeed(back, back >= 100 ? 0.02 : 0.002, back >= 100);
            };
            timer.Start();
        }

        private void SetWifi(bool on)
        {
            _wifiOn = on;
            if (!on)
            {
                _wifiText.Text = "выключен — программа Онейрографа подключиться не сможет";
                _wifiText.Foreground = Dim;
                return;
            }
            _wifiText.Text = "включён. В программе Онейрографа адрес прибора: " + (_address.Length > 0 ? _address : "127.0.0.1");
            _wifiText.Foreground = Good;
        }

        private void Bind(EmulatedCoreS3 e)
        {
            // When a different emulator replaces a bound one, the listed human settings are copied
            // over, so a restart keeps them.
            if (e != null && _emu != null && e != _emu)
            {
                HumanModel old = _emu.Human;
                e.Human.BreathRate = old.BreathRate;
                e.Human.BreathDepth = old.BreathDepth;
                e.Human.Motion = old.Motion;
                e.Human.RoomDb = old.RoomDb;
                e.Human.Snore = old.Snore;
                e.Human.SdCard = old.SdCard;
                e.Human.Scenario = old.Scenario;
                e.Human.OnBody = old.OnBody;
                e.Human.AnswersCues = old.AnswersCues;
            }
            if (e != null)
            {
                _emu = e;
                _detached = false;
                // A freshly bound emulator starts with Wi-Fi marked off until its USB output says
                // otherwise.
                SetWifi(false);
            }
            else
            {
                // Detaching keeps _emu, so the title and Human() still refer to the last device.
                _detached = true;
            }
            // Trailing slashes are trimmed so GetFileName returns the last folder name; for
            // example, «fw/sleep/» gives «sleep».
            if (_emu != null)
                Title = "Прибор на стенде — " + _emu.Designator + " (CoreS3, прошивка "
                        + System.IO.Path.GetFileName(_emu.FirmwarePath.TrimEnd('\\', '/')) + ")";
            // Status is written here only on detach; while an emulator is bound, Tick owns the
            // status text.
            if (_detached)
            {
                _status.Text = "Стенд остановлен — нажмите «Пуск» в редакторе.";
                _status.Foreground = Dim;
            }
        }

        private void TouchAt(Point p, bool down)
        {
            if (_emu == null) return;
            // Positions on the 640×480 box are halved and clamped to the screen; for example,
            // (641, -3) during a drag outside the box becomes (319, 0).
            int x = (int)Math.Max(0, Math.Min(319, p.X / 2));
            int y = (int)Math.Max(0, Math.Min(239, p.Y / 2));
            _emu.Touch(x, y, down);
        }

        private void SendLine()
        {
            // Nothing is sent without an emulator or for an empty line.
            if (_emu == null || _input.Text.Length == 0) return;
            _emu.UsbSend(_input.Text + "\n");
            // The sent line is echoed into the USB box with a «> » mark.
            Append(_usb, "> " + _input.Text + Environment.NewLine);
            _input.Text = "";
        }

        private static void Append(TextBox box, string text)
        {
            // Auto-scroll happens only when the view was within 4 units of the bottom, so reading
            // older text is not disturbed.
            bool atEnd = box.VerticalOffset + box.ViewportHeight >= box.ExtentHeight - 4;
            box.AppendText(text);
            // Above 200000 characters the oldest text is cut, keeping the last 150000, so the box
            // stays bounded.
            if (box.Text.Length > 200000) box.Text = box.Text.Substring(box.Text.Length - 150000);
            if (atEnd) box.ScrollToEnd();
        }

        private static string Clock(double s)
        {
            // Hours do not wrap at 24: 90061 s gives 25:01:01, and negative input shows 00:00:00.
            TimeSpan t = TimeSpan.FromSeconds(Math.Max(0, s));
            return ((int)t.TotalHours).ToString("00") + ":" + t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00");
        }

        private void Tick()
        {
            EmulatedCoreS3 emu = _emu;
            // Without an emulator or after Detach nothing is updated, so the last frame and texts
            // stay on screen.
            if (emu == null || _detached) return;

            int width, height, brightness;
            bool asleep;
            // When powered off, no frame is fetched and the screen is fully blacked out.
            if (emu.PoweredOff)
            {
                _dim.Opacity = 1;
                _sleepText.Text = "прибор выключен — нажмите «Включить»";
                _sleepText.Visibility = Visibility.Visible;
            }
            else if (emu.Frame(_px, out width, out height, out brightness, out asleep) && width == 320 && height == 240)
            {
                // Only a frame of exactly 320×240 is copied; a failed Frame call or any other size
                // leaves the previous picture.
                _bmp.WritePixels(new Int32Rect(0, 0, 320, 240), _px, 320 * 4, 0);
                // Overlay opacity is 0.6·(1−b/255)−0.15, clamped at 0: b=255 gives 0, b=128 about
                // 0.15 and b=0 gives 0.45, while asleep means fully black.
                _dim.Opacity = asleep ? 1 : Math.Max(0, 0.6 * (1 - brightness / 255.0) - 0.15);
                _sleepText.Text = "экран погас — коснитесь его мышью";
                _sleepText.Visibility = asleep ? Visibility.Visible : Visibility.Collapsed;
            }

            // The state text picks the status line: the running text gets an uptime clock, a state
            // starting with «сборка» gets the build message, and any other state is shown as is,
            // in Bad.
            string state = emu.State;
            if (state == "работает")
            {
                _status.Text = "● Прибор работает · с включения " + Clock(emu.FirmwareSeconds);
                _status.Foreground = Good;
            }
            else if (emu.PoweredOff)
            {
                _status.Text = "Прибор выключен.";
                _status.Foreground = Dim;
            }
            else if (state.StartsWith("сборка", StringComparison.Ordinal))
            {
                _status.Text = "Прошивка собирается, прибор включится сам (первый раз — около 20 секунд)…";
                _status.Foreground = Accent;
            }
            else
            {
                _status.Text = state;
                _status.Foreground = Bad;
            }

            // Device buttons are built once per emulator, and only after it reports them ready.
            if (emu.ButtonsReady && _buttonsOf != emu) MakeDeviceButtons(emu);

            ShowSpeed();
            // The night test advances only from this timer, so it moves only while the window is
            // open and bound.
            _test.Tick();
            StressTick();
            // An empty test status leaves the description text in place.
            if (_test.Status.Length > 0)
            {
                _testText.Text = _test.Status;
                _testText.Foreground = _test.Status.StartsWith("Тест закончен", StringComparison.Ordinal) ? Good : Accent;
            }
            // The human state line is filled only while the emulator runs, and is blank otherwise.
            _humanNow.Text = emu.Running ? emu.Human.Describe(emu.FirmwareSeconds) : "";

            // Each queue is drained completely on every tick, so output produced between ticks
            // arrives as one block.
            var sb = new StringBuilder();
            string chunk;
            while (emu.UsbOut.TryDequeue(out chunk)) sb.Append(chunk);
            if (sb.Length > 0)
            {
                string usb = sb.ToString();
                // Line ends are normalised to the platform's newline before appending.
                Append(_usb, usb.Replace("\r\n", "\n").Replace("\n", Environment.NewLine));
                // Wi-Fi state follows markers in the USB output; if one block holds both an on and
                // an off marker, off wins because it is checked last.
                if (usb.Contains("W,ap,") || usb.Contains("W,sta,")) SetWifi(true);
                if (usb.Contains("W,off,")) SetWifi(false);
            }

            sb.Clear();
            const string addressPrefix = "Wi-Fi: адрес прибора для программ — ";
            // Every note goes to the log; a note that starts with the address prefix and contains
            // the port text also sets _address to the text after the prefix, up to the first
            // space.
            while (emu.Notes.TryDequeue(out chunk))
            {
                sb.AppendLine(chunk);
                if (chunk.StartsWith(addressPrefix, StringComparison.Ordinal) && chunk.Contains("порт прошивки 8180"))
                {
                    _address = chunk.Substring(addressPrefix.Length).Split(' ')[0];
                    // The Wi-Fi text is refreshed only when Wi-Fi is already marked on; otherwise
                    // the new address shows at the next SetWifi(true).
                    if (_wifiOn) SetWifi(true);
                }
            }
            if (sb.Length > 0) Append(_log, sb.ToString());

            short[] samples;
            // The audio queue is drained even with sound off, so samples are dropped instead of
            // piling up.
            while (emu.Audio.TryDequeue(out samples))
                if (_sound.IsChecked == true) _audio.Play(samples, emu.AudioRate);

            sb.Clear();
            sb.AppendLine("вывод   цепь на схеме              режим прошивки            на стенде    ток");
            foreach (McuPin pin in emu.PinList)
            {
                double volts = emu.VoltageAt(pin);
                double amps = emu.CurrentAt(pin);
                // Fixed-width columns match the header; current is shown only for pins that drive,
                // as an absolute value.
                sb.Append(pin.Label.PadRight(8))
                  .Append((pin.Title ?? "").PadRight(27))
                  .Append(pin.ModeText.PadRight(26))
                  .Append(SimValue.Volts(volts).PadRight(13))
                  .AppendLine(pin.Drives ? SimValue.Amps(Math.Abs(amps)) : "");
            }
            string pins = sb.ToString();
            // The box is reassigned only when the table text differs, so an unchanged table is not
            // rewritten 25 times a second.
            if (_pins.Text != pins) _pins.Text = pins;
        }
    }
}
