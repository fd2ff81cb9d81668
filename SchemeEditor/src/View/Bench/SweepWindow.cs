/*
 * Runs a frequency sweep on the open schematic and plots the result. SweepWindow lists the
 * schematic's nets in four pickers and preselects input and output from the first two bench
 * probes. On each run it opens a fresh bench session, solves the DC operating point and sweeps 240
 * points on a worker task, then hands the result back on the UI thread to BodePlot and to a text
 * summary. One CancellationTokenSource, shared by successive runs and the Closed handler, stops a
 * sweep that is replaced or whose window is gone. BodePlot only draws the last AcResult it was
 * given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SchemeEditor.Sim;

namespace SchemeEditor.View.Bench
{
    /// <summary>
    /// Частотная характеристика: вход — щупы генератора, выход — щупы приёмника.
    /// </summary>
    public sealed class SweepWindow : Window
    {
        /// <summary>
        /// Paired by index with the rows of Ranges, so both arrays must keep the same order. Run
        /// treats indices 0 and 3 specially when it decides whether the plot shades the 2–28 MHz
        /// band.
        /// </summary>
        static readonly string[] RangeNames =
            { "весь: 10 Гц – 100 МГц", "звук: 10 Гц – 100 кГц", "радио: 100 кГц – 30 МГц",
              "PLC: 1 – 50 МГц", "сеть: 1 – 1000 Гц" };
        /// <summary>
        /// Each row is {start, stop} in hertz. Both ends must be positive, because the plot takes
        /// logarithms of them and of their ratio.
        /// </summary>
        static readonly double[,] Ranges =
            { { 10, 1e8 }, { 10, 1e5 }, { 1e5, 3e7 }, { 1e6, 5e7 }, { 1, 1000 } };

        readonly MainWindow _main;
        /// <summary>
        /// Generator +/− and receiver +/− pickers. Each holds the names from _nets in the same
        /// order, so SelectedIndex maps straight to a _nets entry.
        /// </summary>
        readonly ComboBox _inP = Combo(), _inM = Combo(), _outP = Combo(), _outM = Combo();
        readonly ComboBox _range = new ComboBox();
        readonly TextBox _rg = new TextBox { Text = "50", Width = 60 };
        /// <summary>
        /// Empty by default. Run passes 0 as the fallback to SimValue.Parse, which the label
        /// presents as "no load".
        /// </summary>
        readonly TextBox _rl = new TextBox { Text = "", Width = 60 };
        readonly TextBlock _summary = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        readonly BodePlot _plot = new BodePlot();
        readonly Button _go = new Button { Content = "Рассчитать", Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(8, 3, 8, 3) };
        /// <summary>
        /// Display name paired with the node index, with ground as node 0. It is rebuilt only by
        /// FillNets.
        /// </summary>
        List<KeyValuePair<string, int>> _nets = new List<KeyValuePair<string, int>>();
        /// <summary>
        /// Belongs to the sweep in progress. It is replaced on every Run and cancelled when the
        /// window closes.
        /// </summary>
        CancellationTokenSource _cancel;

        static ComboBox Combo() => new ComboBox { Width = 200, Margin = new Thickness(0, 1, 0, 1) };

        public SweepWindow(MainWindow main)
        {
            _main = main;
            Title = "Частотная характеристика (АЧХ)";
            Width = 1000; Height = 600;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;

            var root = new DockPanel();
            var left = new StackPanel { Width = 240, Margin = new Thickness(8) };
            DockPanel.SetDock(left, Dock.Right);
            left.Children.Add(Lbl("Генератор: вход +"));
            left.Children.Add(_inP);
            left.Children.Add(Lbl("вход −"));
            left.Children.Add(_inM);
            var rg = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            rg.Children.Add(new TextBlock { Text = "сопротивление генератора, Ом ", VerticalAlignment = VerticalAlignment.Center });
            rg.Children.Add(_rg);
            left.Children.Add(rg);
            left.Children.Add(Lbl("Приёмник: выход +")); left.Children.Add(_outP);
            left.Children.Add(Lbl("выход −"));           left.Children.Add(_outM);
            var rl = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            rl.Children.Add(new TextBlock { Text = "нагрузка, Ом (пусто — нет) ", VerticalAlignment = VerticalAlignment.Center });
            rl.Children.Add(_rl);
            left.Children.Add(rl);
            left.Children.Add(Lbl("Диапазон"));
            foreach (var n in RangeNames) _range.Items.Add(n);
            _range.SelectedIndex = 0;
            left.Children.Add(_range);
            _go.Click += delegate { Run(); };
            left.Children.Add(_go);
            left.Children.Add(_summary);

            root.Children.Add(left);
            root.Children.Add(new Border { Child = _plot, Margin = new Thickness(8), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) });
            Content = root;

            // The net list is built once, on load. Later runs still map selections through this
            // list, while each run gets a fresh session.
            Loaded += delegate { FillNets(); };
            // Cancelling here makes the cancellation callback that Run passes to Sweep report
            // true, so a sweep that is still running can stop.
            Closed += delegate { if (_cancel != null) _cancel.Cancel(); };
        }

        static TextBlock Lbl(string s) => new TextBlock
        { Text = s, Margin = new Thickness(0, 6, 0, 1), Foreground = Brushes.DimGray };

        /// <summary>Список цепей схемы и выбор входа и выхода по щупам.</summary>
        void FillNets()
        {
            BenchModel bench;
            // Only the model is used here, to enumerate nets; the returned session is discarded.
            _main.NewBenchSession(out bench);
            _nets = new List<KeyValuePair<string, int>>();
            _nets.Add(new KeyValuePair<string, int>("земля", 0));
            // Starts at 1 because ground is added explicitly above. Null entries and nets with no
            // pins are left out of the pickers.
            for (int n = 1; n < bench.NetOfNode.Count; n++)
                if (bench.NetOfNode[n] != null && bench.NetOfNode[n].Pins.Count > 0)
                    _nets.Add(new KeyValuePair<string, int>(bench.NetOfNode[n].Name, n));
            // The comparer puts node 0 ahead of everything, so {"out",5},{"in",3},{ground,0} sorts
            // to ground, in, out.
            _nets.Sort(delegate(KeyValuePair<string, int> a, KeyValuePair<string, int> b)
            {   // земля — первой, дальше по алфавиту
                if (a.Value == 0) return -1;
                if (b.Value == 0) return 1;
                return string.Compare(a.Key, b.Key, StringComparison.CurrentCulture);
            });
            foreach (var cb in new[] { _inP, _inM, _outP, _outM })
            {
                cb.Items.Clear();
                foreach (var p in _nets) cb.Items.Add(p.Key);
                cb.SelectedIndex = 0;
            }
            // The first probe sets input +, the second sets output +. The minus pickers stay on
            // ground, and a probe name not in the list leaves its picker on ground.
            var probes = _main.BenchProbes;
            if (probes.Count > 0) Select(_inP, probes[0].Name);
            if (probes.Count > 1) Select(_outP, probes[1].Name);
            _summary.Text = "Поставьте щупы: первый — куда подаётся сигнал, второй — откуда снимается;" +
                            " или выберите цепи здесь.\nДля коробки развязки REDExit: вход — выводы модема L/N," +
                            " выход — линия, диапазон «PLC», генератор 50 Ом, нагрузка линии 100 Ом.";
        }

        static void Select(ComboBox cb, string name)
        {
            // The first exact name match wins. With no match the selection stays as it was.
            for (int i = 0; i < cb.Items.Count; i++) if ((string)cb.Items[i] == name) { cb.SelectedIndex = i; break; }
        }

        /// <summary>
        /// No selection or an index outside _nets falls back to node 0, ground.
        /// </summary>
        int Node(ComboBox cb) => cb.SelectedIndex < 0 || cb.SelectedIndex >= _nets.Count ? 0 : _nets[cb.SelectedIndex].Value;

        void Run()
        {
            if (_cancel != null) _cancel.Cancel();
            _cancel = new CancellationTokenSource();
            var token = _cancel.Token;
            BenchModel bench;
            var session = _main.NewBenchSession(out bench);
            // All control values are read here on the UI thread, because the worker task below
            // must not touch WPF controls.
            int inP = Node(_inP), inM = Node(_inM), outP = Node(_outP), outM = Node(_outM);
            double rg = SimValue.Parse(_rg.Text, 50), rl = SimValue.Parse(_rl.Text, 0);
            // With no selection (−1) the first row, the full range, is used.
            int ri = Math.Max(0, _range.SelectedIndex);
            double f0 = Ranges[ri, 0], f1 = Ranges[ri, 1];
            string inName = (string)_inP.SelectedItem, outName = (string)_outP.SelectedItem;
            _go.IsEnabled = false;
            _summary.Text = "Считаю…";
            // The DC operating point is solved first, on the worker, before the sweep. The lambda
            // lets Sweep poll for cancellation between points.
            Task.Factory.StartNew(() =>
            {
                session.SolveDc(false);
                return AcAnalysis.Sweep(session, inP, inM, outP, outM, rg, rl, f0, f1, 240,
                    () => token.IsCancellationRequested);
            }).ContinueWith(t =>
            {
                _go.IsEnabled = true;
                if (t.IsFaulted) { _summary.Text = "Сбой: " + t.Exception.InnerException.Message; return; }
                var r = t.Result;
                // The 2–28 MHz band is shaded only for the full range and the PLC range, the two
                // rows that span it.
                _plot.Show(r, ri == 3 || ri == 0);
                _summary.Text = Summary(r, inName, outName);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        static string Summary(AcResult r, string inName, string outName)
        {
            if (r.Freq == null || r.Freq.Length == 0) return "Нет результата. " + r.Error;
            // The comparison is strict, so among equal maxima the first and lowest frequency is
            // reported.
            double max = double.MinValue, atF = 0;
            for (int i = 0; i < r.Freq.Length; i++)
                if (r.GainDb[i] > max) { max = r.GainDb[i]; atF = r.Freq[i]; }
            var sb = new StringBuilder("Передача ").Append(inName).Append(" → ").Append(outName)
                .Append(" (генератор 1 В):\nнаибольшая ").Append(Db(max)).Append(" на ").Append(SimValue.Hertz(atF));
            // полоса по −3 дБ от максимума
            double lo = double.NaN, hi = double.NaN;
            // lo is the first point within 3 dB of the maximum and hi is the last one. With a
            // maximum of 10 dB, every point at 7 dB or more counts. A dip in between is not
            // excluded, so two separate peaks give one wide span.
            for (int i = 0; i < r.Freq.Length; i++)
                if (r.GainDb[i] >= max - 3) { if (double.IsNaN(lo)) lo = r.Freq[i]; hi = r.Freq[i]; }
            if (!double.IsNaN(lo)) sb.Append("\nполоса по −3 дБ: ").Append(SimValue.Hertz(lo)).Append(" … ").Append(SimValue.Hertz(hi));
            // значение на 50 Гц
            double at50 = At(r, 50);
            if (!double.IsNaN(at50)) sb.Append("\nна 50 Гц: ").Append(Db(at50));
            // передача в полосе HomePlug 2–28 МГц
            double pmin = double.MaxValue, pmax = double.MinValue;
            // If no sweep point falls inside 2–28 MHz, pmin stays at MaxValue and pmax at
            // MinValue, so the check below skips the line.
            for (int i = 0; i < r.Freq.Length; i++)
                if (r.Freq[i] >= 2e6 && r.Freq[i] <= 28e6)
                { pmin = Math.Min(pmin, r.GainDb[i]); pmax = Math.Max(pmax, r.GainDb[i]); }
            if (pmin <= pmax)
                sb.Append("\nв полосе HomePlug 2–28 МГц: от ").Append(Db(pmin)).Append(" до ").Append(Db(pmax));
            if (!string.IsNullOrEmpty(r.Error)) sb.Append("\n").Append(r.Error);
            return sb.ToString();
        }

        /// <summary>
        /// One decimal in the current culture. The hyphen is swapped for a true minus sign to match
        /// the other text.
        /// </summary>
        static string Db(double v) => v.ToString("0.0", CultureInfo.CurrentCulture).Replace('-', '−') + " дБ";

        /// <summary>
        /// Interpolates linearly in log-frequency between the two points that bracket f, which
        /// assumes Freq is ascending. For 40 Hz at −6 dB and 60 Hz at −2 dB, f = 50 gives t =
        /// ln1.25/ln1.5 ≈ 0.55 and a gain of about −3.8 dB. Returns NaN when f lies outside the
        /// sweep.
        /// </summary>
        static double At(AcResult r, double f)
        {
            for (int i = 1; i < r.Freq.Length; i++)
                if (r.Freq[i - 1] <= f && r.Freq[i] >= f)
                {
                    double t = Math.Log(f / r.Freq[i - 1]) / Math.Log(r.Freq[i] / r.Freq[i - 1]);
                    return r.GainDb[i - 1] + (r.GainDb[i] - r.GainDb[i - 1]) * t;
                }
            return double.NaN;
        }
    }

    /// <summary>АЧХ: логарифмическая по частоте, передача — красным (дБ), фаза — синим (°, ±180°).</summary>
    public sealed class BodePlot : FrameworkElement
    {
        static readonly Typeface Face = new Typeface("Segoe UI");

        AcResult _r;
        bool _plcBand;

        /// <summary>
        /// Only stores the result; drawing happens in the next OnRender that InvalidateVisual
        /// schedules.
        /// </summary>
        public void Show(AcResult r, bool plcBand)
        {
            _r = r;
            _plcBand = plcBand;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            double W = ActualWidth, H = ActualHeight;
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, W, H));
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            // Fewer than two points would make log(f1/f0) zero in the x mapping, so a hint is
            // drawn instead.
            if (_r == null || _r.Freq == null || _r.Freq.Length < 2)
            {
                dc.DrawText(new FormattedText("Выберите вход и выход и нажмите «Рассчитать».",
                    CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Face, 13, Brushes.Gray, dpi), new Point(20, 20));
                return;
            }
            // Margins leave room for dB labels on the left, phase labels on the right and
            // frequency labels below.
            const double left = 60, right = 60, top = 20, bottom = 40;
            double pw = W - left - right, ph = H - top - bottom;
            double f0 = _r.Freq[0], f1 = _r.Freq[_r.Freq.Length - 1];

            double gmin = double.MaxValue, gmax = double.MinValue;
            foreach (double g in _r.GainDb) { gmin = Math.Min(gmin, g); gmax = Math.Max(gmax, g); }
            // The top is rounded up to a multiple of 10 plus 5 dB of headroom, and the bottom is
            // rounded down. Gains from −37 to 3 dB give a scale from −40 to 15. The span is then
            // held between 20 and 160 dB, and the y mapping clamps gains below gmin.
            gmax = Math.Ceiling(gmax / 10) * 10 + 5;
            gmin = Math.Floor(gmin / 10) * 10;
            if (gmax - gmin < 20) gmin = gmax - 20;
            if (gmin < gmax - 160) gmin = gmax - 160;

            // x maps log frequency across the plot width, y maps gain from gmax at the top, and yp
            // maps phase from +180° at the top to −180° at the bottom.
            Func<double, double> x = delegate(double f) { return left + Math.Log10(f / f0) / Math.Log10(f1 / f0) * pw; };
            Func<double, double> y = delegate(double g)
            {
                if (g < gmin) g = gmin;
                return top + (gmax - g) / (gmax - gmin) * ph;
            };
            Func<double, double> yp = delegate(double p) { return top + (180.0 - p) / 360 * ph; };

            var grid = new Pen(new SolidColorBrush(Color.FromRgb(0xE2, 0xE6, 0xEA)), 1);
            // The band is shaded only when the sweep covers all of it, as the full and PLC ranges
            // do.
            if (_plcBand && f0 < 2e6 && f1 > 2.8e7)
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(48, 0x40, 0xA0, 0xF0)), null,
                    new Rect(x(2e6), top, x(28e6) - x(2e6), ph));
            // A dashed marker at 50 Hz is drawn only when 50 Hz lies strictly inside the sweep.
            if (f0 < 50 && f1 > 50)
                dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(144, 0xE0, 0x40, 0x20)), 1.5)
                { DashStyle = DashStyles.Dash }, new Point(x(50), top), new Point(x(50), top + ph));

            // Decades start at the power of ten at or below f0. The 1.0001 factor keeps the last
            // decade when f1 is an exact power of ten that rounding leaves a little short. Grid
            // lines fall at 1–9 times each decade, and labels appear only at the decade lines.
            for (double d = Math.Pow(10, Math.Floor(Math.Log10(f0))); d <= f1 * 1.0001; d *= 10)
                for (int m = 1; m <= 9; m++)
                {
                    double f = d * m;
                    if (f < f0 || f > f1) continue;
                    double xx = x(f);
                    dc.DrawLine(grid, new Point(xx, top), new Point(xx, top + ph));
                    if (m == 1)
                        dc.DrawText(new FormattedText(SimValue.Hertz(f).Replace(",00", ""),
                            CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Face, 11, Brushes.DimGray, dpi),
                            new Point(xx - 14, top + ph + 4));
                }
            for (double gstep = gmin; gstep <= gmax; gstep += 10)
            {
                double yy = y(gstep);
                dc.DrawLine(grid, new Point(left, yy), new Point(left + pw, yy));
                dc.DrawText(new FormattedText(gstep.ToString("0") + " дБ", CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, Face, 11, Brushes.DimGray, dpi), new Point(4, yy - 8));
            }
            for (int p = -180; p <= 180; p += 90)
                dc.DrawText(new FormattedText(p + "°", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    Face, 11, Brushes.SteelBlue, dpi), new Point(left + pw + 6, yp(p) - 8));

            var gain = new StreamGeometry();
            var phase = new StreamGeometry();
            using (var gc = gain.Open())
            using (var pc = phase.Open())
            {
                for (int i = 0; i < _r.Freq.Length; i++)
                {
                    var pg = new Point(x(_r.Freq[i]), y(_r.GainDb[i]));
                    var pp = new Point(x(_r.Freq[i]), yp(_r.PhaseDeg[i]));
                    if (i == 0) { gc.BeginFigure(pg, false, false); pc.BeginFigure(pp, false, false); }
                    else
                    {
                        gc.LineTo(pg, true, false);
                        // фаза перескакивает через ±180° — такой отрезок не тянем
                        pc.LineTo(pp, Math.Abs(_r.PhaseDeg[i] - _r.PhaseDeg[i - 1]) < 180, false);
                    }
                }
            }
            // Both geometries are finished and never changed again, so they are frozen before
            // drawing.
            gain.Freeze(); phase.Freeze();
            // Phase is drawn first so the thicker gain curve stays on top.
            dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb(144, 0x46, 0x82, 0xB4)), 1.2), phase);
            dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromRgb(0xC0, 0x20, 0x20)), 2), gain);

            dc.DrawText(new FormattedText("— передача, дБ     — фаза, °" + (_plcBand ? "     ▒ полоса HomePlug 2–28 МГц" : ""),
                CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Face, 12, Brushes.Black, dpi), new Point(left, 2));
        }
    }
}
