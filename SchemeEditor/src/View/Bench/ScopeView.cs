/*
 * Turns a shared capture buffer into an oscilloscope picture. Capture copies every channel out of
 * the buffer under its lock into Traces. It then chooses WindowStart, either as the newest ten
 * divisions or from a trigger crossing, and AutoScale sets ScaleDiv and Baseline from the samples
 * inside that window. OnRender and Measure only read Traces, WindowStart, ScaleDiv and Baseline,
 * so they always show and measure what the last Capture chose. Each sample carries a minimum,
 * maximum and average: the average is drawn as a line, and the min–max spread as shaded vertical
 * bars per pixel column.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using SchemeEditor.Sim;

namespace SchemeEditor.View.Bench
{
    /// <summary>
    /// Отрисовка: одна или несколько линий на канале (мельчайшие интервалы
    /// кодируются не точками, а вертикальными отрезками min-max, как на реальном
    /// запоминающем осциллографе), развёртка, автоамплитуда, синхронизация.
    /// </summary>
    public sealed class ScopeView : FrameworkElement
    {
        /// <summary>
        /// Seconds per horizontal division; the window span used by Capture, AutoScale, Measure and
        /// OnRender all derives from it.
        /// </summary>
        public double TimePerDiv = 0.001;
        /// <summary>
        /// When positive, AutoScale takes it as ScaleDiv directly and only chooses Baseline.
        /// </summary>
        public double VoltsPerDiv;                 // 0 = авто, иначе фиксировано
        public TriggerMode Trigger = TriggerMode.Roll;
        public int TriggerChannel;
        public double TriggerLevel = double.NaN;   // NaN = середина размаха
        public bool TriggerFalling;
        /// <summary>
        /// While set, Capture returns at once, so the traces, window and measurements stay as last
        /// captured.
        /// </summary>
        public bool Frozen;

        /// <summary>
        /// Replaced as a whole by each Capture; every trace in it shares one time array and one
        /// sample count.
        /// </summary>
        public readonly List<Trace> Traces = new List<Trace>();
        public double ScaleDiv = 1;                // вольт/деление после авто
        /// <summary>
        /// Time at the left screen edge, on the buffer's time axis; the screen spans WindowStart to
        /// WindowStart + WindowLength.
        /// </summary>
        public double WindowStart;
        /// <summary>
        /// Voltage on the bottom grid line; the top line is Baseline + 8 × ScaleDiv.
        /// </summary>
        public double Baseline;
        public string Info = "";

        // Кисти и перья разделяемы: создаются одним freeze на весь класс.
        private static Brush Fz(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
        private static Pen FzPen(Color c, double w) { var p = new Pen(Fz(c), w); p.Freeze(); return p; }
        private static readonly Brush Back = Fz(Color.FromRgb(12, 18, 16));
        private static readonly Pen Grid = FzPen(Color.FromArgb(80, 112, 160, 128), 1);
        private static readonly Pen Axis = FzPen(Color.FromArgb(144, 112, 160, 128), 1);
        private static readonly Typeface Face = new Typeface("Consolas");

        /// <summary>
        /// Strips a zero fraction written with a decimal comma before the unit, so text like '1,00
        /// мс' would read '1 мс'.
        /// </summary>
        private static string Fmt(double v, string unit) =>
            SimValue.Format(v, unit).Replace(",00 ", " ").Replace(",0 ", " ");

        // видимое окно: 10 делений
        public double WindowLength => TimePerDiv * 10;

        /// <summary>
        /// Reads times and then each channel's min, max and average through buf.Index, so position
        /// i is the i-th sample in buffer order. Copying inside the lock gives one consistent
        /// snapshot, and everything after it works on the copy without holding the lock.
        /// </summary>
        public void Capture(ScopeBuffer buf)
        {
            if (Frozen) return;
            List<Trace> traces = new List<Trace>();
            double now = 0;
            lock (buf.Lock)
            {
                int n = buf.Count;
                double[] t = new double[n];
                for (int i = 0; i < n; i++) t[i] = buf.Time[buf.Index(i)];
                foreach (ScopeChannel ch in buf.Channels)
                {
                    // All traces reference the same t array, so a sample index taken from one
                    // trace is valid in every other.
                    Trace tr = new Trace { Channel = ch, T = t, N = n, Min = new double[n], Max = new double[n], Avg = new double[n] };
                    for (int i = 0; i < n; i++)
                    {
                        int j = buf.Index(i);
                        tr.Min[i] = ch.Min[j]; tr.Max[i] = ch.Max[j]; tr.Avg[i] = ch.Avg[j];
                    }
                    traces.Add(tr);
                }
                // The newest timestamp anchors the roll window; with no samples it stays 0.
                if (n > 0) now = t[n - 1];
            }
            Traces.Clear();
            Traces.AddRange(traces);

            double win = WindowLength;
            double start = now - win;
            if (Trigger != TriggerMode.Roll && Traces.Count > 0)
            {
                // With no crossing, normal mode keeps the previous WindowStart and scale and only
                // redraws; the other triggered mode falls back to the roll window.
                double tr = FindTrigger(win);
                // The crossing lands one tenth into the screen, e.g. with 1 ms/div a crossing at
                // 50 ms gives WindowStart 49 ms.
                if (!double.IsNaN(tr)) start = tr - win * 0.1;
                else if (Trigger == TriggerMode.Normal) { InvalidateVisual(); return; }
            }
            WindowStart = start;
            // Must follow the choice of WindowStart, because scaling considers only samples inside
            // the window.
            AutoScale();
            InvalidateVisual();
        }

        private double FindTrigger(double win)
        {
            // The index is clamped, so a stale TriggerChannel after channels change picks the
            // nearest existing trace.
            Trace tr = Traces[Math.Max(0, Math.Min(Traces.Count - 1, TriggerChannel))];
            if (tr.N < 3) return double.NaN;
            double latest = tr.T[tr.N - 1];
            double lo = double.MaxValue, hi = double.MinValue;
            for (int i = 0; i < tr.N; i++)
            {
                // The level range uses only the last three window lengths, so the midpoint follows
                // the recent signal.
                if (tr.T[i] < latest - win * 3) continue;
                if (double.IsNaN(tr.Avg[i])) continue;
                lo = Math.Min(lo, tr.Avg[i]); hi = Math.Max(hi, tr.Avg[i]);
            }
            if (hi - lo < 1e-6) return double.NaN;
            // The default level is the midpoint, e.g. a 0 to 5 V swing triggers at 2.5 V.
            double level = double.IsNaN(TriggerLevel) ? (lo + hi) / 2 : TriggerLevel;
            // Scanning backwards makes the most recent qualifying crossing win.
            for (int i = tr.N - 1; i > 0; i--)
            {
                // Crossings in the newest 0.9 window are skipped, so that after moving the start
                // 0.1 window before the crossing, the window ends at or before the newest sample.
                if (tr.T[i] > latest - win * 0.9) continue;
                double prev = tr.Avg[i - 1], cur = tr.Avg[i];
                if (double.IsNaN(prev) || double.IsNaN(cur)) continue;
                bool hit = TriggerFalling ? (prev > level && cur <= level) : (prev < level && cur >= level);
                if (hit) return tr.T[i];
            }
            return double.NaN;
        }

        // ближайшее сверху значение ряда 1-2-5
        public static double Nice(double x)
        {
            // Non-positive input has no logarithm; 1 is returned.
            if (x <= 0) return 1;
            double e = Math.Pow(10, Math.Floor(Math.Log10(x)));
            // e is the power of ten at or below x; the first of 1, 2, 5 × e reaching x wins, with
            // 0.1% slack for rounding. E.g. x = 0.37 gives 0.5, and x = 7.6 passes 5 and returns
            // 10.
            foreach (double k in Series) if (k * e >= x * 0.999) return k * e;
            return 10 * e;
        }

        private void AutoScale()
        {
            double lo = double.MaxValue, hi = double.MinValue;
            foreach (Trace tr in Traces)
            {
                if (!tr.Channel.Visible) continue;
                for (int i = 0; i < tr.N; i++)
                {
                    if (tr.T[i] < WindowStart || tr.T[i] > WindowStart + WindowLength) continue;
                    if (double.IsNaN(tr.Min[i])) continue;
                    lo = Math.Min(lo, tr.Min[i]); hi = Math.Max(hi, tr.Max[i]);
                }
            }
            // No visible in-window sample leaves lo above hi; a 0 to 1 range is used then.
            if (lo > hi) { lo = 0; hi = 1; }
            if (VoltsPerDiv > 0)
            {
                ScaleDiv = VoltsPerDiv;
                // Non-negative signals sit on the bottom line; otherwise Baseline of −4 divisions
                // puts zero on the centre axis.
                Baseline = lo >= 0 ? 0 : -4 * ScaleDiv;
                return;
            }
            double bottom = Math.Min(lo, 0), top = Math.Max(hi, 0);
            // The range always includes zero, and dividing by 7.6 instead of 8 leaves headroom,
            // e.g. 0 to 5 V gives 0.66, which rounds up to 1 V/div with Baseline 0.
            ScaleDiv = Nice(Math.Max(1e-6, (top - bottom) / 7.6));
            Baseline = Math.Floor(bottom / ScaleDiv) * ScaleDiv;
            // Flooring Baseline to whole divisions can push the top past the screen; then the next
            // series step is taken.
            if (Baseline + 8 * ScaleDiv < top)
                ScaleDiv = Nice(ScaleDiv * 1.01);
        }

        /// <summary>
        /// Uses only in-window samples with a non-NaN average. Extremes come from the per-sample
        /// min and max, and mean and RMS from the averages. With no such sample, Valid stays false.
        /// </summary>
        public TraceStats Measure(Trace tr)
        {
            TraceStats s = new TraceStats();
            double lo = WindowStart, hi = WindowStart + WindowLength;
            double sum = 0, sq = 0, n = 0;
            s.Min = double.MaxValue; s.Max = double.MinValue;
            for (int i = 0; i < tr.N; i++)
            {
                if (tr.T[i] < lo || tr.T[i] > hi || double.IsNaN(tr.Avg[i])) continue;
                s.Min = Math.Min(s.Min, tr.Min[i]); s.Max = Math.Max(s.Max, tr.Max[i]);
                sum += tr.Avg[i]; sq += tr.Avg[i] * tr.Avg[i]; n++;
            }
            if (n == 0) return s;
            s.Valid = true;
            s.Mean = sum / n;
            s.Rms = Math.Sqrt(sq / n);
            // Edges need to pass ±10% of the swing around the midpoint, so noise near the midpoint
            // adds no extra edges.
            double mid = (s.Min + s.Max) / 2, hyst = (s.Max - s.Min) * 0.1;
            if (s.Max - s.Min < 1e-6) return s;   // ровная дорожка — не сигнал
            // частота и заполнение по восходящим переходам через средину
            bool up = false, seen = false;
            double first = double.NaN, last = double.NaN;
            int edges = 0;
            double high = 0, lastEdge = double.NaN, pend = 0;
            for (int i = 0; i < tr.N; i++)
            {
                if (tr.T[i] < lo || tr.T[i] > hi || double.IsNaN(tr.Avg[i])) continue;
                double v = tr.Avg[i];
                if (!seen) { seen = true; up = v > mid + hyst; continue; }
                if (!up && v > mid + hyst)
                {
                    up = true;
                    // The first rising edge only marks the start; each later one adds a period,
                    // e.g. rising edges at 0, 1 and 2 ms give edges = 2, a 1 ms period and 1 kHz.
                    if (double.IsNaN(first)) first = tr.T[i]; else { edges++; last = tr.T[i]; high += pend; }
                    lastEdge = tr.T[i]; pend = 0;
                }
                else if (up && v < mid - hyst)
                {
                    up = false;
                    if (!double.IsNaN(lastEdge) && !double.IsNaN(first) && lastEdge >= first)
                        pend = tr.T[i] - lastEdge;
                }
            }
            if (edges > 0)
            {
                double period = (last - first) / edges;
                s.Freq = 1 / period;
                // E.g. with those edges and falls at 0.3 and 1.3 ms, high = 0.6 ms over a 2 ms
                // span gives 30%; the result is clamped to 0–1 and guarded against a zero span.
                s.Duty = Math.Max(0, Math.Min(1, high / Math.Max(1e-30, last - first)));
            }
            return s;
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            dc.DrawRectangle(Back, null, new Rect(0, 0, w, h));
            // Below 20 px in either direction, only the background is drawn.
            if (w < 20 || h < 20) return;

            // сетка 10×8 делений
            const int nx = 10, ny = 8;
            double gx = w / nx, gy = h / ny;
            for (int i = 1; i < nx; i++) dc.DrawLine(i == 5 ? Axis : Grid, new Point(i * gx, 0), new Point(i * gx, h));
            for (int j = 1; j < ny; j++) dc.DrawLine(j == 4 ? Axis : Grid, new Point(0, j * gy), new Point(w, j * gy));

            double win = WindowLength;
            Func<double, double> px = t => (t - WindowStart) / win * w;
            // py maps Baseline to the bottom and Baseline + 8 divisions to the top, e.g. at 1
            // V/div with Baseline 0, 4 V lands at mid-height.
            Func<double, double> py = v => h - (v - Baseline) / (ScaleDiv * ny) * h;
            // нулевой уровень, если он на экране
            double z = py(0);
            if (z > 0 && z < h)
                dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(112, 255, 255, 255)), 1)
                    { DashStyle = DashStyles.Dot }, new Point(0, z), new Point(w, z));

            foreach (Trace tr in Traces)
            {
                if (!tr.Channel.Visible) continue;
                Color c = tr.Channel.Color;
                Pen band = new Pen(new SolidColorBrush(Color.FromArgb(96, c.R, c.G, c.B)), 1);
                Pen line = new Pen(new SolidColorBrush(c), 1.6);
                        StreamGeometry geo = new StreamGeometry();
                        using (StreamGeometryContext gc = geo.Open())
                        {
                            bool figure = false;
                            // seg is the pixel column being gathered; smin and smax collect the
                            // extremes of every sample falling into it.
                            int seg = -1;
                            double smin = 0, smax = 0;
                            for (int i = 0; i < tr.N; i++)
                            {
                                double t = tr.T[i];
                                // A 1% margin beyond each edge lets the line reach the borders.
                                // Out-of-range samples keep the current figure, but a NaN average
                                // ends it, so the next valid sample starts a new figure and the
                                // gap stays visible.
                                if (t < WindowStart - win * 0.01 || t > WindowStart + win * 1.01 || double.IsNaN(tr.Avg[i])) { figure = figure && !double.IsNaN(tr.Avg[i]); continue; }
                                double x = px(t);
                                int col = (int)x;
                                if (col != seg)
                                {
                                    // A finished column's band is drawn only when taller than 1.5
                                    // px.
                                    if (seg >= 0 && Math.Abs(py(smin) - py(smax)) > 1.5)
                                        dc.DrawLine(band, new Point(seg + 0.5, py(smin)), new Point(seg + 0.5, py(smax)));
                                    seg = col; smin = tr.Min[i]; smax = tr.Max[i];
                                }
                                else
                                {
                                    smin = Math.Min(smin, tr.Min[i]); smax = Math.Max(smax, tr.Max[i]);
                                }
                                // Clamping a few pixels past the edges keeps far-off values from
                                // producing huge coordinates while the line still visibly leaves
                                // the screen.
                                Point p = new Point(x, Clamp(py(tr.Avg[i]), -5, h + 5));
                                if (!figure) { gc.BeginFigure(p, false, false); figure = true; }
                                else gc.LineTo(p, true, false);
                            }
                            // The last column is flushed here, since no later column change does
                            // it.
                            if (seg >= 0 && Math.Abs(py(smin) - py(smax)) > 1.5)
                                dc.DrawLine(band, new Point(seg + 0.5, py(smin)), new Point(seg + 0.5, py(smax)));
                        }
                        geo.Freeze();
                        dc.DrawGeometry(null, line, geo);
            }

            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            string head = Fmt(TimePerDiv, "с") + "/дел   " + Fmt(ScaleDiv, "В") + "/дел" +
                          (Frozen ? "   СТОП-КАДР" : "") +
                          (Trigger == TriggerMode.Roll ? "   самописец" : "") +
                          (string.IsNullOrEmpty(Info) ? "" : "   " + Info);
            dc.DrawText(new FormattedText(head, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, Face, 12, new SolidColorBrush(Color.FromRgb(144, 224, 160)), dpi), new Point(6, 4));
            // The hint appears only when Capture has produced no traces.
            if (Traces.Count == 0)
                dc.DrawText(new FormattedText("Нет каналов: щелчком по проводу на листе поставьте щуп.",
                    System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Face, 13, Brushes.LightGray, dpi),
                    new Point(20, h / 2 - 10));
        }

        private static double Clamp(double v, double lo, double hi) => v < lo ? lo : v > hi ? hi : v;

        private static readonly double[] Series = { 1, 2, 5 };
        
    }
}
