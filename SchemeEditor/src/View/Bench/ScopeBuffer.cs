/*
 * Records several scope channels into a shared ring of 8192 time columns, all guarded by one lock.
 * Record folds every sample that falls in the same time bucket into running min, max and sum
 * values for each channel. When a sample lands in a new bucket, Flush writes the finished column
 * at Head and advances the ring. Readers lock Lock and walk the columns from oldest to newest
 * through Index. Changing the bucket length clears the whole ring.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace SchemeEditor.View.Bench
{
    public sealed class ScopeChannel
    {
        public string Name = "";
        public int Node;
        /// <summary>0 — земля; иначе значение ленты = цепь − эта цепь.</summary>
        public int NodeMinus;
        public Color Color;
        public bool Visible = true;
        // MinMax-ядро: мин, макс и среднее по корзине.
        public double[] Min, Max, Avg;
        /// <summary>
        /// These hold the running values of the bucket currently being filled. They are copied into
        /// the column arrays only on Flush.
        /// </summary>
        internal double AccMin, AccMax, AccSum;
        internal int AccN;
    }

    /// <summary>
    /// Лента записей на несколько каналов: записи идут через <see cref="ScopeBuffer.Record"/>,
    /// читатель берёт снимок под замком.
    /// </summary>
    public sealed class ScopeBuffer
    {
        public const int Capacity = 8192;
        public readonly object Lock = new object();
        public readonly List<ScopeChannel> Channels = new List<ScopeChannel>();
        public readonly double[] Time = new double[Capacity];
        public int Head, Count;
        public double BucketDt = 1e-4;   // время корзины MinMax-ядра — выбирается по развёртке

        /// <summary>
        /// A channel for the same node pair is reused rather than duplicated. A new channel gets
        /// the first palette colour not already taken, or the first colour once all are used.
        /// </summary>
        public ScopeChannel Add(int node, int minus, string name)
        {
            lock (Lock)
            {
                foreach (ScopeChannel c in Channels)
                    if (c.Node == node && c.NodeMinus == minus) return c;
                ScopeChannel ch = new ScopeChannel { Node = node, NodeMinus = minus, Name = name };
                HashSet<Color> taken = new HashSet<Color>();
                foreach (ScopeChannel c in Channels) taken.Add(c.Color);
                ch.Color = Palette[0];
                foreach (Color p in Palette) if (!taken.Contains(p)) { ch.Color = p; break; }
                ch.Min = new double[Capacity]; ch.Max = new double[Capacity]; ch.Avg = new double[Capacity];
                // The columns start as NaN so that readers skip them until a flush writes real
                // values.
                for (int i = 0; i < Capacity; i++) { ch.Min[i] = double.NaN; ch.Max[i] = double.NaN; ch.Avg[i] = double.NaN; }
                ResetAcc(ch);
                Channels.Add(ch);
                return ch;
            }
        }

        public void Remove(ScopeChannel ch)
        {
            lock (Lock) Channels.Remove(ch);
        }

        public void Clear()
        {
            lock (Lock)
            {
                // Resetting _bucket to its minimum means the next Record always opens a new
                // bucket, and with _accN at zero nothing stale is flushed.
                Head = 0; Count = 0; _bucket = long.MinValue; _accN = 0;
                foreach (ScopeChannel c in Channels)
                {
                    for (int i = 0; i < Capacity; i++) { c.Min[i] = double.NaN; c.Max[i] = double.NaN; c.Avg[i] = double.NaN; }
                    ResetAcc(c);
                }
            }
        }

        /// <summary>Время корзины следует за развёрткой; при смене лента очищается.</summary>
        public void SetBucket(double dt)
        {
            lock (Lock)
            {
                // An unchanged bucket length leaves the recorded data alone. Clear is called after
                // the lock is released and takes the lock itself.
                if (Math.Abs(dt - BucketDt) < 1e-15) return;
                BucketDt = dt;
            }
            Clear();
        }

        private static void ResetAcc(ScopeChannel c)
        {
            c.AccMin = double.MaxValue; c.AccMax = double.MinValue; c.AccSum = 0; c.AccN = 0;
        }

        // Корзина времени: всё, что попало в неё, сворачивается в один столбец огибающей.
        private long _bucket = long.MinValue;
        private double _accT;
        private int _accN;

        public void Record(double t, Func<int, double> v)
        {
            lock (Lock)
            {
                // With no channels, samples are dropped and the bucket state does not advance.
                if (Channels.Count == 0) return;
                // Samples are grouped by floor(t / BucketDt). With a 6.25 µs bucket, times from
                // 12.5 µs up to just below 18.75 µs all fall into bucket 2.
                long b = (long)Math.Floor(t / BucketDt);
                // The previous bucket is written out only when a sample from a different bucket
                // arrives. The last, still-filling bucket never appears in the ring.
                if (b != _bucket && _accN > 0) Flush();
                if (b != _bucket) { _bucket = b; _accT = 0; _accN = 0; }
                foreach (ScopeChannel ch in Channels)
                {
                    // For a differential channel, the NodeMinus voltage is subtracted; a NodeMinus
                    // of 0 means the value is measured against ground.
                    double x = v(ch.Node) - (ch.NodeMinus > 0 ? v(ch.NodeMinus) : 0d);
                    if (x < ch.AccMin) ch.AccMin = x;
                    if (x > ch.AccMax) ch.AccMax = x;
                    ch.AccSum += x;
                    ch.AccN++;
                }
                _accT = t;                                  // время столбца — последняя запись корзины
                _accN++;
            }
        }

        private void Flush()
        {
            Time[Head] = _accT;
            foreach (ScopeChannel ch in Channels)
            {
                // The average is the sum divided by the number of samples this channel received
                // in the bucket, so a channel added mid-bucket uses its own divisor.
                ch.Min[Head] = ch.AccMin; ch.Max[Head] = ch.AccMax; ch.Avg[Head] = ch.AccSum / ch.AccN;
                ResetAcc(ch);
            }
            Head = (Head + 1) % Capacity;
            // Once the ring is full, Count stays at Capacity and each new flush overwrites the
            // oldest column.
            if (Count < Capacity) Count++;
        }

        /// <summary>k-й по времени индекс буфера.</summary>
        public int Index(int k) { return (Head - Count + k + Capacity * 2) % Capacity; }

        public static readonly Color[] Palette =
        {
            Color.FromRgb(0xF5, 0xD0, 0x20), Color.FromRgb(0x30, 0xD0, 0xF0), Color.FromRgb(0xF0, 0x50, 0xA0),
            Color.FromRgb(0x50, 0xE0, 0x60), Color.FromRgb(0xFF, 0x8A, 0x30), Color.FromRgb(0xB0, 0x80, 0xFF),
            Color.FromRgb(0xFF, 0xFF, 0xFF), Color.FromRgb(0x90, 0xB0, 0xFF)
        };
    }

    public sealed class Trace
    {
        public ScopeChannel Channel;
        public double[] T, Min, Max, Avg;
        public int N;
    }

    public sealed class TraceStats
    {
        public bool Valid;
        public double Min, Max, Mean, Rms;
        public double Freq;
        public double Duty;
    }
}
