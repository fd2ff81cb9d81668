/*
 * Hosts a ScopeView beside a control panel and drives it from a 40 ms timer once Bind has supplied
 * a BenchController. Each tick captures the bench's scope buffer into the view and refreshes the
 * per-channel measurement panel. Combo boxes and buttons write straight into the view's public
 * fields, which take effect on the next capture. A time-base change also resizes the buffer's
 * bucket and raises TimebaseChanged. PNG export renders the view as shown, and CSV export writes
 * the averaged samples inside the visible window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SchemeEditor.Sim;

namespace SchemeEditor.View.Bench
{
    /// <summary>
    /// Окно осциллографа: выбор делений по времени и по вольтам, каналы,
    /// синхронизация, стоп-кадр, измерения, экспорт.
    /// </summary>
    public sealed class ScopeWindow : Window
    {
        /// <summary>
        /// Both tables are 1-2-5 sequences from Build, e.g. 100 ns, 200 ns, 500 ns, 1 µs and so on
        /// up to 1 s.
        /// </summary>
        private static readonly double[] TimeSteps = Build(100e-9, 1.0);
        private static readonly double[] VoltSteps = Build(1e-3, 100.0);
        private readonly ScopeView _view = new ScopeView();
        private readonly ComboBox _time = new ComboBox { Width = 120 };
        private readonly ComboBox _volts = new ComboBox { Width = 120 };
        private readonly ComboBox _mode = new ComboBox { Width = 120 };
        private readonly ComboBox _trigCh = new ComboBox { Width = 120 };
        private readonly CheckBox _falling = new CheckBox { Content = "по спаду" };
        private readonly Button _freeze = new Button { Content = "Стоп-кадр" };
        private readonly StackPanel _meas = new StackPanel();
        private readonly DispatcherTimer _timer = new DispatcherTimer();
        /// <summary>
        /// Maps each channel to its measurement text, so routine updates change text only;
        /// comparing its keys with the current traces detects a change of channel set.
        /// </summary>
        private readonly Dictionary<ScopeChannel, TextBlock> _measText = new Dictionary<ScopeChannel, TextBlock>();
        private BenchController _bench;
        /// <summary>
        /// Counts ticks with an unchanged channel set; every fifth 40 ms tick refreshes the text.
        /// </summary>
        private int _measTick;

        public event EventHandler<double> TimebaseChanged;

        public ScopeWindow()
        {
            Title = "Осциллограф стенда"; Width = 980; Height = 560; MinWidth = 600; MinHeight = 360;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;

            DockPanel dock = new DockPanel();
            StackPanel panel = new StackPanel { Width = 250, Margin = new Thickness(6) };
            DockPanel.SetDock(panel, Dock.Right);
            panel.Children.Add(Label("Развёртка, на деление"));
            foreach (double s in TimeSteps) _time.Items.Add(SimValue.Format(s, "с"));
            // Starts at 1 ms per division, matching the view's default.
            _time.SelectedIndex = Array.IndexOf(TimeSteps, 1e-3);
            _time.SelectionChanged += (sender, args) => ApplyTimebase();
            panel.Children.Add(_time);
            panel.Children.Add(Label("Вертикаль, на деление"));
            _volts.Items.Add("авто");
            foreach (double s in VoltSteps) _volts.Items.Add(SimValue.Format(s, "В"));
            _volts.SelectedIndex = 0;
            // Item 0 means automatic scaling, so later items are offset by one into VoltSteps.
            _volts.SelectionChanged += (sender, args) => _view.VoltsPerDiv = _volts.SelectedIndex <= 0 ? 0 : VoltSteps[_volts.SelectedIndex - 1];
            panel.Children.Add(_volts);
            panel.Children.Add(Label("Синхронизация"));
            _mode.Items.Add("авто"); _mode.Items.Add("ждущая"); _mode.Items.Add("самописец");
            // The item index is cast straight to TriggerMode, so the item order must match that
            // enum's order.
            _mode.SelectionChanged += (sender, args) => _view.Trigger = (TriggerMode)_mode.SelectedIndex;
            _mode.SelectedIndex = 0;
            panel.Children.Add(_mode);
            panel.Children.Add(Label("по каналу"));
            // Clearing the items leaves the index at −1, which is clamped to 0 here.
            _trigCh.SelectionChanged += (sender, args) => _view.TriggerChannel = Math.Max(0, _trigCh.SelectedIndex);
            panel.Children.Add(_trigCh);
            _falling.Click += (sender, args) => _view.TriggerFalling = _falling.IsChecked == true;
            _falling.Margin = new Thickness(0, 4, 0, 0);
            panel.Children.Add(_falling);
            WrapPanel buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            // Only the flag flips; Capture then stops updating, and the redraw shows or hides the
            // freeze marker in the header.
            _freeze.Click += (sender, args) => { _view.Frozen = !_view.Frozen; _freeze.Content = _view.Frozen ? "Дальше" : "Стоп-кадр"; _view.InvalidateVisual(); };
            buttons.Children.Add(_freeze);
            Button png = new Button { Content = "PNG…", Margin = new Thickness(4, 0, 0, 0) };
            png.Click += (sender, args) => SavePng();
            buttons.Children.Add(png);
            Button csv = new Button { Content = "CSV…", Margin = new Thickness(4, 0, 0, 0) };
            csv.Click += (sender, args) => SaveCsv();
            buttons.Children.Add(csv);
            panel.Children.Add(buttons);
            panel.Children.Add(Label("Измерения (по экрану)"));
            panel.Children.Add(_meas);
            dock.Children.Add(panel);

            Border screen = new Border { Child = _view, BorderBrush = Brushes.Black, BorderThickness = new Thickness(1), Margin = new Thickness(6) };
            dock.Children.Add(screen);
            Content = dock;

            _timer.Interval = TimeSpan.FromMilliseconds(40);
            _timer.Tick += (sender, args) => Tick();
            // The timer runs only while the window is open.
            Loaded += (sender, args) => _timer.Start();
            Closed += (sender, args) => _timer.Stop();
        }

        private static TextBlock Label(string s) =>
            new TextBlock { Text = s, Margin = new Thickness(0, 8, 0, 2), Foreground = Brushes.DimGray };

        /// <summary>
        /// Clamped so an unselected combo still maps to the first step.
        /// </summary>
        public double TimePerDiv => TimeSteps[Math.Max(0, _time.SelectedIndex)];

        /// <summary>
        /// Until this is called, ticks do nothing and the buffer's bucket size has not been set.
        /// </summary>
        public void Bind(BenchController bench)
        {
            _bench = bench;
            ApplyTimebase();
            RefreshChannels();
        }

        public void RefreshChannels()
        {
            // The previous trigger choice is restored after the reload, clamped to the new count.
            int keep = _trigCh.SelectedIndex;
            _trigCh.Items.Clear();
            if (_bench != null)
            {
                // Channel names are read under the buffer's lock, just as Capture reads the
                // samples.
                lock (_bench.Scope.Lock)
                {
                    foreach (ScopeChannel ch in _bench.Scope.Channels) _trigCh.Items.Add(ch.Name);
                }
            }
            if (_trigCh.Items.Count > 0) _trigCh.SelectedIndex = Math.Max(0, Math.Min(_trigCh.Items.Count - 1, keep));
        }

        private void ApplyTimebase()
        {
            // E.g. 1 ms/div gives a 10 ms screen and a 6.25 µs bucket.
            _view.TimePerDiv = TimePerDiv;
            // бакет = реально видимый интервал / 1600: узкий сигнал не размазывается
            if (_bench != null) _bench.Scope.SetBucket(TimePerDiv * 10 / 1600);
            TimebaseChanged?.Invoke(this, TimePerDiv);
        }

        private void Tick()
        {
            if (_bench == null) return;
            _view.Capture(_bench.Scope);
            UpdateMeasurements();
        }

        // Панель пересоздаётся только при смене набора каналов,
        // иначе текст измерений обновляется раз в 0.2 с.
        private void UpdateMeasurements()
        {
            bool same = _measText.Count == _view.Traces.Count;
            foreach (Trace tr in _view.Traces) if (!_measText.ContainsKey(tr.Channel)) same = false;
            // The counter advances only while the set is unchanged, so a rebuild always happens on
            // the tick that detects a change.
            if (same && ++_measTick % 5 != 0) return;   // раз в 0.2 с
            if (same)
            {
                foreach (Trace tr in _view.Traces) _measText[tr.Channel].Text = MeasureText(_view.Measure(tr));
                return;
            }
            // A changed channel set rebuilds the panel with a visibility box, colour swatch, name
            // and text per trace.
            _meas.Children.Clear();
            _measText.Clear();
            foreach (Trace tr in _view.Traces)
            {
                TraceStats s = _view.Measure(tr);
                StackPanel blockPanel = new StackPanel { Margin = new Thickness(0, 4, 0, 2) };
                StackPanel head = new StackPanel { Orientation = Orientation.Horizontal };
                CheckBox vis = new CheckBox { IsChecked = tr.Channel.Visible, VerticalAlignment = VerticalAlignment.Center };
                ScopeChannel ch = tr.Channel;
                // Visibility feeds the view's scaling and drawing on the next capture; Measure
                // ignores it.
                vis.Click += (sender, args) => ch.Visible = vis.IsChecked == true;
                head.Children.Add(vis);
                head.Children.Add(new Border { Width = 12, Height = 12, Background = new SolidColorBrush(ch.Color), Margin = new Thickness(2, 0, 4, 0) });
                head.Children.Add(new TextBlock { Text = ch.Name, FontWeight = FontWeights.Bold });
                blockPanel.Children.Add(head);
                TextBlock block = new TextBlock { Text = MeasureText(s), FontSize = 11, TextWrapping = TextWrapping.Wrap };
                _measText[ch] = block;
                blockPanel.Children.Add(block);
                _meas.Children.Add(blockPanel);
            }
        }

        private static string MeasureText(TraceStats s)
        {
            if (!s.Valid) return "нет данных на экране";
            string t = "от " + SimValue.Volts(s.Min) + " до " + SimValue.Volts(s.Max) + "\n" +
                       "размах " + SimValue.Volts(s.Max - s.Min) + ", среднее " + SimValue.Volts(s.Mean) + "\n" +
                       "действующее " + SimValue.Volts(s.Rms);
            // Frequency and duty appear only when Measure found at least two rising edges.
            if (s.Freq > 0) t += "\nчастота " + SimValue.Hertz(s.Freq) + ", заполнение " + SimValue.Percent(s.Duty);
            return t;
        }

        private void SavePng()
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog { Filter = "PNG (*.png)|*.png", FileName = "осциллограф.png" };
            if (dlg.ShowDialog(this) != true) return;
            // Renders at the view's current size and 96 dpi; a zero-sized view still yields a 1×1
            // image.
            int w = (int)Math.Max(1, _view.ActualWidth), h = (int)Math.Max(1, _view.ActualHeight);
            RenderTargetBitmap bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(_view);
            PngBitmapEncoder enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using (System.IO.FileStream f = System.IO.File.Create(dlg.FileName)) enc.Save(f);
        }

        private void SaveCsv()
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "осциллограф.csv" };
            if (dlg.ShowDialog(this) != true) return;
            // Semicolon-separated columns and invariant-culture numbers with six significant
            // digits keep the decimal point independent of the user's locale.
            System.Text.StringBuilder sb = new System.Text.StringBuilder("время, с");
            foreach (Trace tr in _view.Traces) sb.Append(';').Append(tr.Channel.Name).Append(", В");
            sb.AppendLine();
            if (_view.Traces.Count > 0)
            {
                Trace first = _view.Traces[0];
                double lo = _view.WindowStart, hi = _view.WindowStart + _view.WindowLength;
                // Rows follow the first trace's times; indexing the other traces with the same i
                // is valid because Capture gives every trace one shared time array and count.
                for (int i = 0; i < first.N; i++)
                {
                    if (first.T[i] < lo || first.T[i] > hi) continue;
                    sb.Append(first.T[i].ToString("G6", System.Globalization.CultureInfo.InvariantCulture));
                    foreach (Trace tr in _view.Traces) sb.Append(';').Append(tr.Avg[i].ToString("G6", System.Globalization.CultureInfo.InvariantCulture));
                    sb.AppendLine();
                }
            }
            // Written as UTF-8 with a byte order mark, so readers that look for one detect the
            // Cyrillic header's encoding.
            System.IO.File.WriteAllText(dlg.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
        }

        private static double[] Build(double from, double to)
        {
            List<double> list = new List<double>();
            // Each decade adds 1, 2 and 5 times its power; the 0.01% slack absorbs rounding from
            // repeated multiplication, so the end value, such as 1 s or 100 V, is still included.
            for (double d = from; d <= to * 1.0001; d *= 10)
                foreach (int k in new[] { 1, 2, 5 })
                {
                    double v = d * k;
                    if (v <= to * 1.0001) list.Add(v);
                }
            return list.ToArray();
        }
    }
}
