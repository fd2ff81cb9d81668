/*
 * Turns the scope buffer and bench snapshots into instrument readings for one probe. Measure scans
 * a channel's columns in time order twice. The first pass gets the envelope, mean and RMS, and the
 * second runs a hysteresis trigger to get frequency, duty cycle and the last rising edge. Text
 * combines these with node voltage and part current, power, resistance and energy, and compares
 * last rising edges against a reference probe to get phase. Accumulate must be called once per
 * snapshot so that the probe's energy total keeps growing between calls to Text.
 */
using System;
using System.Text;
using SchemeEditor.Model;
using SchemeEditor.Sim;

namespace SchemeEditor.View.Bench
{
    /// <summary>Параметры сигнала в щупе осциллографа — частотомер, вольтметр, счётчик и фазометр.</summary>
    public sealed class ProbeStats
    {
        public bool Valid;
        public double Min, Max, Mean, Rms;
        /// <summary>
        /// Duty is a fraction from 0 to 1, taken over the span between the first and last counted
        /// rises.
        /// </summary>
        public double Freq;            // Гц; ноль, когда периода нет
        public double Duty;
        public double Span;            // длительность измерения (видимой части ленты)
        /// <summary>
        /// Periods is the number of complete rise-to-rise intervals, which is one less than the
        /// number of rises.
        /// </summary>
        public int Periods;
        public double LastRise = double.NaN;        // время последнего подъёма — для фазометра
    }

    public static class ProbeMeters
    {
        /// <summary>По ленте осциллографа: размах за всё окно и частота по подъёмам через середину размаха.</summary>
        public static ProbeStats Measure(ScopeBuffer buf, ScopeChannel ch)
        {
            // A fresh ProbeStats has Valid false, so an early return tells the caller there is no
            // data.
            ProbeStats s = new ProbeStats();
            if (buf == null || ch == null) return s;
            lock (buf.Lock)
            {
                // The whole scan runs under the buffer lock so that Record cannot move Head or
                // overwrite columns while they are being read.
                if (buf.Count == 0 || ch.Avg == null) return s;
                double sum = 0, sum2 = 0;
                int n = 0;
                double first = double.NaN, last = double.NaN;
                // Columns still holding NaN, because they are unwritten or belong to a channel
                // added later, are skipped. Min and max come from the bucket envelopes, while mean
                // and RMS come from the bucket averages.
                s.Min = double.MaxValue; s.Max = double.MinValue;
                for (int k = 0; k < buf.Count; k++)
                {
                    int i = buf.Index(k);
                    double v = ch.Avg[i];
                    if (double.IsNaN(v)) continue;
                    if (double.IsNaN(first)) first = buf.Time[i];
                    last = buf.Time[i];
                    if (ch.Min[i] < s.Min) s.Min = ch.Min[i];
                    if (ch.Max[i] > s.Max) s.Max = ch.Max[i];
                    sum += v; sum2 += v * v; n++;
                }
                if (n == 0) return s;
                s.Valid = true;
                s.Mean = sum / n;
                s.Rms = Math.Sqrt(sum2 / n);
                s.Span = last - first;
                // A range below 1 µV counts as constant. The stats are valid but Freq stays 0,
                // which Text reports as "постоянное".
                if (s.Max - s.Min < 1e-6) return s;
                // The thresholds sit 10% of the range above and below the midpoint. For a 0–5 V
                // square wave the signal goes high above 3 V and low below 2 V, so noise near 2.5
                // V does not add false edges.
                double mid = (s.Min + s.Max) / 2, hyst = (s.Max - s.Min) * 0.1;
                bool high = false, seen = false;
                double rise0 = double.NaN, rise1 = double.NaN, highTime = 0, lastRise = double.NaN, pendHigh = 0;
                int periods = 0;
                for (int k = 0; k < buf.Count; k++)
                {
                    int i = buf.Index(k);
                    double v = ch.Avg[i];
                    if (double.IsNaN(v)) continue;
                    double tt = buf.Time[i];
                    // The first column only sets the level: a tape that starts high has no rise
                    // at its start.
                    if (!seen) { seen = true; high = v > mid + hyst; continue; }
                    // The first rise only sets rise0, and each later rise adds one period. With
                    // rises at 0, 1, 2 and 3 ms there are 3 periods over 3 ms, giving 1000 Hz.
                    if (!high && v > mid + hyst) { high = true; if (double.IsNaN(rise0)) rise0 = tt; else { periods++; rise1 = tt; highTime += pendHigh; pendHigh = 0; } lastRise = tt; }
                    else if (high && v < mid - hyst) { high = false; if (!double.IsNaN(lastRise) && lastRise >= rise0) pendHigh = tt - lastRise; }
                }
                s.LastRise = lastRise; s.Periods = periods;
                // High time is divided by the first-to-last rise span and clamped to the range
                // 0–1. With rises at 0, 1 and 2 ms and falls at 0.5 and 1.5 ms, the result is 1 ms
                // / 2 ms = 0.5.
                if (periods > 0) { s.Freq = periods / (rise1 - rise0); s.Duty = Math.Max(0, Math.Min(1, highTime / Math.Max(1e-30, rise1 - rise0))); }
            }
            return s;
        }

        /// <summary>Все приборы одного щупа вместе — из цепи, мгновенных величин и ленты.</summary>
        public static string Text(Probe pr, BenchSnapshot snap, ScopeBuffer buf, Probe reference, double tempC)
        {
            StringBuilder sb = new StringBuilder();
            // A node outside the snapshot's NodeV array, or ground, reads as 0 V.
            double v = pr.Node > 0 && pr.Node < snap.NodeV.Length ? snap.NodeV[pr.Node] : 0d;
            sb.Append("Вольтметр: ").Append(SimValue.Volts(v));
            ProbeStats st = Measure(buf, pr.Channel);
            // Scope readings are shown only for transient snapshots. A DC point shows only the
            // voltmeter and part readings.
            if (st.Valid && snap.Transient)
            {
                sb.Append("\nОсциллограф (за ").Append(SimValue.Seconds(st.Span)).Append("): от ").Append(SimValue.Volts(st.Min))
                  .Append(" до ").Append(SimValue.Volts(st.Max)).Append(", размах ").Append(SimValue.Volts(st.Max - st.Min))
                  .Append("\n   среднее ").Append(SimValue.Volts(st.Mean)).Append(", действующее ").Append(SimValue.Volts(st.Rms));
                if (st.Freq > 0)
                {
                    sb.Append("\nЧастотомер: ").Append(SimValue.Hertz(st.Freq)).Append(", заполнение ").Append(SimValue.Percent(st.Duty));
                    sb.Append("\nСчётчик: ").Append(st.Periods).Append(" периодов");
                    if (reference != null && !ReferenceEquals(reference, pr) && reference.Channel != null)
                    {
                        ProbeStats rs = Measure(buf, reference.Channel);
                        if (rs.Valid && rs.Freq > 0 && !double.IsNaN(rs.LastRise) && !double.IsNaN(st.LastRise))
                        {
                            double T = 1 / st.Freq;
                            // Phase is the lag between the last rises in periods of this probe,
                            // folded into the range -0.5 to 0.5. With T = 1 ms and rises at 5.25
                            // and 5.0 ms it is 0.25, or 90°. With 4.9 and 5.0 ms, C#'s % keeps
                            // -0.1; the sign fix makes it 0.9, which folds back to -0.1, or -36°.
                            double d = ((st.LastRise - rs.LastRise) / T) % 1.0;
                            if (d < 0) d += 1;
                            if (d > 0.5) d -= 1;
                            sb.Append("\nФазометр к ").Append(reference.Name).Append(": ").Append((d * 360).ToString("0")).Append("°");
                        }
                    }
                }
                else sb.Append("\nЧастотомер: постоянное");
            }
            if (pr.Part != null)
            {
                if (snap.Parts.TryGetValue(pr.Part, out PartView pv))
                {
                    // A transient reading uses the part's average current, and DC uses the
                    // instantaneous current.
                    double i = snap.Transient ? pv.AvgI : pv.I;
                    sb.Append("\nЧерез ").Append(pr.Part.Designator).Append(" (").Append(pr.Part.Kind).Append("):");
                    sb.Append("\n   Амперметр: ").Append(SimValue.Amps(i));
                    sb.Append(", Ваттметр: ").Append(SimValue.Watts(Math.Abs(pv.P)));
                    // Resistance is |V/I| from the part's voltage and current. Below 1 pA the
                    // reading is shown as an open circuit instead of dividing by nearly zero.
                    sb.Append("\n   Омметр: ").Append(Math.Abs(i) > 1e-12 ? SimValue.Ohms(Math.Abs(pv.V / i)) : "обрыв (ток 0)");
                    sb.Append("\n   Счётчик энергии: ").Append(Energy(pr.Energy));
                }
            }
            else sb.Append("\nАмперметр, ваттметр, омметр, счётчик энергии: на цепи щупа нет двухвыводной детали");
            sb.Append("\nТермометр стенда: ").Append(tempC.ToString("0.#")).Append(" °C");
            return sb.ToString();
        }

        /// <summary>Интегрирует мощность детали щупа по времени между кадрами.</summary>
        public static void Accumulate(Probe pr, BenchSnapshot snap)
        {
            // A DC snapshot clears the energy total. A transient snapshot whose time is earlier
            // than the last one only resets the time mark, so no negative interval is ever
            // counted.
            if (!snap.Transient || snap.Time < pr.LastT) { pr.LastT = snap.Time; if (!snap.Transient) pr.Energy = 0; return; }
            double dt = snap.Time - pr.LastT; pr.LastT = snap.Time;
            // Gaps longer than 10 s, and probes without a part view in this snapshot, add nothing.
            if (pr.Part == null || dt <= 0 || dt > 10 || !snap.Parts.TryGetValue(pr.Part, out PartView pv)) return;
            // Energy uses the rectangle rule, |P| times the frame interval: 2 W over 0.01 s adds
            // 0.02 J.
            pr.Energy += Math.Abs(pv.P) * dt;
        }

        private static string Energy(double j)
        {
            // From 3600 J upward the value is shown in watt-hours, so 7200 J is shown as "2 Вт·ч".
            if (j >= 3600) return (j / 3600).ToString("0.###") + " Вт·ч";
            return SimValue.Format(j, "Дж");
        }
    }
}
