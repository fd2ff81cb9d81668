/*
 * Resamples each buffer by stepping a fractional position and carries the remainder and the last
 * sample into the next call, so consecutive buffers join without a gap. AudioOut is created lazily
 * on the first non-empty buffer and released by Dispose.
 */
using System;

namespace SchemeEditor.CoreS3Emu
{
    /// <summary>Звук CoreS3 на стенде: 16-битные отсчёты прошивки пересчитываются линейной интерполяцией в 44,1 кГц моно.</summary>
    public sealed class EmuAudio : System.IDisposable
    {
        private SchemeEditor.View.Bench.AudioOut _out;                   // вывод 44,1 кГц моно
        private double _pos;                                             // дробная позиция в текущем буфере
        private short _last;                                             // последний отсчёт прошлого буфера
        public void Play(short[] samples, int rate)
        {
            if (samples == null || samples.Length == 0 || rate <= 0) return;
            if (_out == null) _out = new SchemeEditor.View.Bench.AudioOut();
            if (!_out.Ok) return;
            // A rate of 22050 Hz gives a step of 0.5, so each input sample yields two output
            // samples.
            double step = rate / 44100.0;
            while (_pos < samples.Length)
            {
                int i = (int)Math.Floor(_pos);
                double f = _pos - i;
                // At index 0 the interpolation starts from the previous buffer's last sample,
                // which is why output lags input by one sample.
                double s0 = i == 0 ? _last : samples[i - 1], s1 = samples[i];
                _out.Push((float)((s0 + (s1 - s0) * f) / 32768.0));
                _pos += step;
            }
            _pos -= samples.Length;
            _last = samples[samples.Length - 1];
        }
        public void Dispose() { if (_out != null) { _out.Dispose(); _out = null; } }
    }
}
