/*
 * Measures the frequency of the voltage across a resistor's two nodes. It tracks a slowly decaying
 * min/max envelope, detects rising crossings of the envelope midpoint with hysteresis, and
 * averages the time between rises. InitTransient restarts the envelope and edge state. Accept then
 * runs once per accepted transient step and updates the public Count and Frequency fields.
 */
using System;
using System.Windows;

namespace SchemeEditor.Sim
{
    /// <summary>Частотомер: высокоомный резистор (1 МОм). Count считает фронты сигнала, Frequency — по сглаженному периоду.</summary>
    public sealed class FrequencyMeter : Resistor
    {
        public FrequencyMeter(int a, int b) : base(a, b, 1e6) { }

        public override void InitTransient(SimContext c, bool fromOp)
        { _lastRise = -1; Count = 0; Frequency = 0; _periodAvg = 0; _high = false; _min = double.MaxValue; _max = double.MinValue; }
        public override void Accept(SimContext c)
        {
            if (c.IsDc) return;
            double v = c.V(A) - c.V(B);
            // Each step the old extreme drifts 0.01 % toward the present voltage, so a peak that
            // stops recurring is slowly forgotten and the envelope can follow a falling amplitude.
            _min = Math.Min(_min * 0.9999 + v * 0.0001, v);
            _max = Math.Max(_max * 0.9999 + v * 0.0001, v);
            double mid = (_min + _max) / 2, hyst = (_max - _min) * 0.1;
            // A span under 0.1 mV is treated as no signal, so a flat trace never counts edges.
            if (_max - _min < 1e-4) return;
            if (!_high && v > mid + hyst) { _high = true; Count++;
                // The first rise only records its time; later periods feed an average weighting
                // the newest 0.3, e.g. periods 1 ms then 2 ms give 1.3 ms and Frequency ≈ 769 Hz.
                if (_lastRise >= 0) { double p = c.Time - _lastRise; _periodAvg = _periodAvg <= 0 ? p : _periodAvg * 0.7 + p * 0.3; Frequency = 1 / _periodAvg; }
                _lastRise = c.Time; }
            else if (_high && v < mid - hyst) _high = false;
            _mean = mid;
        }

        public double Frequency;
        public long Count;
        double _mean;

        bool _high;
        double _lastRise = -1, _periodAvg;
        double _min = double.MaxValue, _max = double.MinValue;
    }
}
