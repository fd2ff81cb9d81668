/*
 * Plays the bench's computed sound on the default WinMM output as 16-bit mono PCM at 44100 Hz. Any
 * thread can call Push to add samples to a shared queue, and the queue holds at most one second of
 * sound. A background pump thread drains the queue into six fixed unmanaged buffers. It learns
 * that a buffer has finished playing by polling that buffer's done flag. Before the first buffer,
 * and again after every short buffer, the pump waits for 0.1 s of stock. Each stretch of sound
 * fades in from silence and fades out into it, so the joins do not click. Dispose stops the pump
 * before it releases the device and the memory.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using SchemeEditor.Sim;

namespace SchemeEditor.View.Bench
{
    /// <summary>
    /// Звук стенда на обычной звуковой карте компьютера через стандартный WinMM. Один поток перекачки заполняет
    /// заранее заготовленные буферы и возвращает их в работу, как только они прослушались; главный поток лишь
    /// подаёт отсчёты в очередь с жёстким потолком в секунду.
    /// Размах на выходе ограничен половиной полной шкалы.
    /// </summary>
    public sealed class AudioOut : IDisposable
    {
        /// <summary>
        /// Each buffer is 1024 samples, about 23 ms, so six buffers hold about 139 ms. Prime is
        /// 4410 samples (0.1 s), and MaxQueue is one second of samples.
        /// </summary>
        private const int Rate = SoundTap.Rate, BufSamples = 1024, Buffers = 6, MaxQueue = Rate, Prime = 4410;
        private const float Ceiling = 0.5f;  // почему так — в описании класса
        /// <summary>
        /// The fade length is 441 samples, which is 10 ms at 44100 Hz.
        /// </summary>
        private const int Ramp = Rate / 100;
        private const uint WHDR_DONE = 1;
        /// <summary>
        /// The headers live in unmanaged memory that the driver updates. After setup, dwFlags is
        /// read and written directly at this offset instead of copying the whole struct back.
        /// </summary>
        private static readonly int HdrSize = Marshal.SizeOf(typeof(WaveHdr));
        private static readonly int FlagsOffset = (int)Marshal.OffsetOf(typeof(WaveHdr), "dwFlags");

        [StructLayout(LayoutKind.Sequential)]
        private struct WaveFormat
        {
            public ushort wFormatTag, nChannels;
            public uint nSamplesPerSec, nAvgBytesPerSec;
            public ushort nBlockAlign, wBitsPerSample, cbSize;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct WaveHdr
        {
            public IntPtr lpData;
            public uint dwBufferLength, dwBytesRecorded;
            public IntPtr dwUser;
            public uint dwFlags, dwLoops;
            public IntPtr lpNext, reserved;
        }

        [DllImport("winmm.dll")] private static extern int waveOutOpen(out IntPtr h, uint dev, ref WaveFormat f, IntPtr cb, IntPtr inst, uint flags);
        [DllImport("winmm.dll")] private static extern int waveOutPrepareHeader(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] private static extern int waveOutUnprepareHeader(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] private static extern int waveOutWrite(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] private static extern int waveOutReset(IntPtr h);
        [DllImport("winmm.dll")] private static extern int waveOutClose(IntPtr h);

        public bool Ok { get; private set; }
        public string Error = "";
        private IntPtr _dev;
        private readonly ConcurrentQueue<float> _queue = new ConcurrentQueue<float>();
        /// <summary>
        /// Entry i of the header array and entry i of the data array always belong together, and
        /// the header's lpData points at the data block.
        /// </summary>
        private readonly IntPtr[] _hdr = new IntPtr[Buffers], _data = new IntPtr[Buffers];
        /// <summary>
        /// Only the pump thread touches this array. A true entry means the buffer has been handed
        /// to the device and its done flag has not yet been seen.
        /// </summary>
        private readonly bool[] _busy = new bool[Buffers];
        private Thread _thread;
        private volatile bool _stop;
        /// <summary>
        /// This counts the queued samples separately because Count on a ConcurrentQueue is not
        /// cheap. Every enqueue and every successful dequeue adjusts it.
        /// </summary>
        private int _queued;
        public long Underruns;

        public AudioOut()
        {
            var fmt = new WaveFormat { wFormatTag = 1, nChannels = 1, nSamplesPerSec = Rate, wBitsPerSample = 16,
                                       nBlockAlign = 2, nAvgBytesPerSec = Rate * 2, cbSize = 0 };
            // uint.MaxValue asks for the WAVE_MAPPER default device. No callback is used, and
            // completion is found by polling instead. If the open fails, Ok stays false, no
            // buffers are allocated, and Push becomes a no-op.
            int code = waveOutOpen(out _dev, uint.MaxValue, ref fmt, IntPtr.Zero, IntPtr.Zero, 0);
            if (code != 0)
            { Error = "звуковое устройство не открылось (код " + code + ")"; return; }
            for (int i = 0; i < Buffers; i++)
            {
                _data[i] = Marshal.AllocHGlobal(BufSamples * 2);
                _hdr[i] = Marshal.AllocHGlobal(HdrSize);
                Marshal.StructureToPtr(new WaveHdr { lpData = _data[i], dwBufferLength = (uint)(BufSamples * 2) }, _hdr[i], false);
                waveOutPrepareHeader(_dev, _hdr[i], HdrSize);
            }
            Ok = true;
            _thread = new Thread(Pump) { IsBackground = true, Name = "Звук стенда", Priority = ThreadPriority.AboveNormal };
            _thread.Start();
        }

        /// <summary>Подать отсчёт стенда. Очередь с потолком: при переполнении выбрасывается самый старый отсчёт.</summary>
        public void Push(float s)
        {
            if (!Ok) return;
            _queue.Enqueue(s);
            // The count goes up before the cap check. For example, if 44100 samples are queued,
            // the next push makes 44101, the oldest sample is dropped, and the count returns to
            // 44100.
            if (Interlocked.Increment(ref _queued) > MaxQueue                // переполнилась — не проигрывать устаревшее
                && _queue.TryDequeue(out _)) Interlocked.Decrement(ref _queued);
        }
        /// <summary>Очистить очередь.</summary>
        public void Clear() { while (_queue.TryDequeue(out _)) Interlocked.Decrement(ref _queued); }
        public int Queued => _queued;

        private void Pump()
        {
            var pcm = new short[BufSamples];
            var fade = new float[BufSamples];
            bool ramp = true, primed = false;
            while (!_stop)
            {
                bool wrote = false;
                // The pump scans every buffer on each pass. A buffer that is still playing is
                // skipped until the device sets its done flag.
                for (int i = 0; i < Buffers && !_stop; i++)
                {
                    if (_busy[i])
                    {
                        if ((Marshal.ReadInt32(_hdr[i], FlagsOffset) & (int)WHDR_DONE) == 0) continue;
                        _busy[i] = false;
                    }
                    if (!primed)                                 // перед началом накопить запас отсчётов
                    {
                        // Sound starts only after 4410 samples have built up. A rate that only
                        // just keeps up would otherwise starve on every buffer.
                        if (_queued < Prime) continue;
                        primed = true;
                    }
                    // A partial buffer is written only when no buffer is playing. This keeps a
                    // short tail from cutting in while older sound is still queued ahead of it.
                    if (_queued >= BufSamples || !AnyBusy()) // полный буфер — либо играть больше нечему
                    {
                        int n = 0;
                        // Every sample is clamped to ±0.5 here, before any fading is applied.
                        while (n < BufSamples && _queue.TryDequeue(out float s)) { Interlocked.Decrement(ref _queued); fade[n++] = Math.Max(-Ceiling, Math.Min(Ceiling, s)); }
                        if (ramp && n > 0)  // первый буфер после паузы стыкуется с тишиной: плавно нарастить
                        { for (int k = 0; k < Math.Min(n, Ramp); k++) fade[k] *= (float)k / Ramp; }
                        if (n < BufSamples)
                        {
                            // An empty buffer is silence, not a dropout. Only a partly filled
                            // buffer counts as an underrun, and either case returns the pump to
                            // waiting for stock.
                            if (n > 0) Underruns++;
                            primed = false;
                            int fadeOut = Math.Min(n, Ramp);  // плавно погасить хвост перед тишиной
                            // The last fadeOut samples are scaled down to zero at the end. For
                            // example, with n = 300, fade[299] becomes 0 and fade[0] is scaled by
                            // 299/300. The rest of the buffer is then filled with zeros.
                            for (int k = 0; k < fadeOut; k++) fade[n - 1 - k] *= (float)k / fadeOut;
                            for (int k = n; k < BufSamples; k++) fade[k] = 0f;
                        }
                        // After a short buffer the sound has stopped, so the next full buffer must
                        // fade in again.
                        ramp = n < BufSamples;
                        for (int k = 0; k < BufSamples; k++)
                            pcm[k] = (short)Math.Round(fade[k] * 32767f);
                        Marshal.Copy(pcm, 0, _data[i], BufSamples);
                        int f = Marshal.ReadInt32(_hdr[i], FlagsOffset);
                        // The done flag is cleared before the write, so the pump only sees it set
                        // again once this new playback has finished.
                        Marshal.WriteInt32(_hdr[i], FlagsOffset, f & ~(int)WHDR_DONE);
                        waveOutWrite(_dev, _hdr[i], HdrSize);
                        _busy[i] = true;
                        wrote = true;
                    }
                }
                // The thread sleeps only when it wrote nothing on this pass. 4 ms is well short of
                // the 23 ms that one buffer plays for.
                if (!wrote) Thread.Sleep(4);
            }
        }

        private bool AnyBusy() { foreach (var b in _busy) if (b) return true; return false; }

        public void Dispose()
        {
            _stop = true;
            // The pump is stopped first, so it can no longer write headers while they are being
            // reset and freed.
            _thread?.Join(500);
            if (!Ok) return;
            // The reset returns every queued buffer as done. Headers that are still queued cannot
            // be unprepared.
            waveOutReset(_dev);
            for (int i = 0; i < Buffers; i++)
            {
                waveOutUnprepareHeader(_dev, _hdr[i], HdrSize);
                Marshal.FreeHGlobal(_hdr[i]); Marshal.FreeHGlobal(_data[i]);
            }
            waveOutClose(_dev);
            Ok = false;
        }
    }
}
