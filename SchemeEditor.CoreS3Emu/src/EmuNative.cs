/*
 * Wraps one loaded firmware.dll: the library is loaded by its path for this instance alone and
 * every export of the C contract (cores3emu.h of the native part, prefix cores3emu_, cdecl) is
 * bound from that handle. One native instance is created with the object and destroyed, together
 * with the library, by Dispose. Text comes back as UTF-8 in buffers whose length the export
 * returns; the firmware's I2C transactions come back through a callback into the handler set with
 * OnI2c. Not thread-safe: the owner serialises all calls.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace SchemeEditor.CoreS3Emu
{
    /// <summary>Прошивка CoreS3, собранная в firmware.dll: своя копия библиотеки и один экземпляр прибора в ней.</summary>
    public sealed unsafe class EmuNative : IDisposable
    {
        private IntPtr _lib, _h;
        private GCHandle _self;
        private Func<int, int, int, byte[], byte[], int> _i2c;

        private readonly delegate* unmanaged[Cdecl]<IntPtr, void> _destroy;
        private readonly delegate* unmanaged[Cdecl]<IntPtr, delegate* unmanaged[Cdecl]<IntPtr, int, int, int, byte*, int, byte*, int, int>, IntPtr, void> _setI2c;
        private readonly delegate* unmanaged[Cdecl]<IntPtr, EmuEnv*, void> _setEnv;
        private readonly delegate* unmanaged[Cdecl]<IntPtr, ulong, void> _run;
        private readonly delegate* unmanaged[Cdecl]<IntPtr, int, void> _loop;
        private readonly delegate* unmanaged[Cdecl]<IntPtr, ulong> _nowUs;
        private readonly delegate* unmanaged[Cdecl]<IntPtr, int, int, double, void> _pinInput;
        private readonly delegate* unmanaged[Cdecl]<IntPtr, int, EmuPinInfo*, int> _pinGet;
        private readonly delegate* unmanaged[Cdecl]<IntPtr, int, byte*, int, void> _uartRx;
        private readonly delegate* unmanaged[Cdecl]<IntPtr, byte*, int, void> _usbWrite;
        private readonly delegate* unmanaged[Cdecl]<IntPtr, byte*, int, int> _usbRead;
        private readonly delegate* unmanaged[Cdecl]<IntPtr, byte*, int, int> _note;
        private readonly delegate* unmanaged[Cdecl]<IntPtr, short*, int, int*, int> _audio;
        private readonly delegate* unmanaged[Cdecl]<IntPtr, uint*, int, int*, int*, int*, int*, int*, int> _frame;
        private readonly delegate* unmanaged[Cdecl]<IntPtr, int, int, int, void> _touch;
        private readonly delegate* unmanaged[Cdecl]<IntPtr, byte*, void> _inject;
        private readonly delegate* unmanaged[Cdecl]<IntPtr, int> _netClients;
        private readonly delegate* unmanaged[Cdecl]<IntPtr, byte*, int, int*, int> _status;

        /// <summary>Загружает библиотеку по пути и создаёт в ней прибор; нет экспорта или экземпляра — исключение.</summary>
        public EmuNative(string dll)
        {
            _lib = NativeLibrary.Load(dll);
            try
            {
                var create = (delegate* unmanaged[Cdecl]<IntPtr>)Export("create");
                _destroy = (delegate* unmanaged[Cdecl]<IntPtr, void>)Export("destroy");
                _setI2c = (delegate* unmanaged[Cdecl]<IntPtr, delegate* unmanaged[Cdecl]<IntPtr, int, int, int, byte*, int, byte*, int, int>, IntPtr, void>)Export("set_i2c");
                _setEnv = (delegate* unmanaged[Cdecl]<IntPtr, EmuEnv*, void>)Export("set_env");
                _run = (delegate* unmanaged[Cdecl]<IntPtr, ulong, void>)Export("run");
                _loop = (delegate* unmanaged[Cdecl]<IntPtr, int, void>)Export("loop");
                _nowUs = (delegate* unmanaged[Cdecl]<IntPtr, ulong>)Export("now_us");
                _pinInput = (delegate* unmanaged[Cdecl]<IntPtr, int, int, double, void>)Export("pin_input");
                _pinGet = (delegate* unmanaged[Cdecl]<IntPtr, int, EmuPinInfo*, int>)Export("pin_get");
                _uartRx = (delegate* unmanaged[Cdecl]<IntPtr, int, byte*, int, void>)Export("uart_rx");
                _usbWrite = (delegate* unmanaged[Cdecl]<IntPtr, byte*, int, void>)Export("usb_write");
                _usbRead = (delegate* unmanaged[Cdecl]<IntPtr, byte*, int, int>)Export("usb_read");
                _note = (delegate* unmanaged[Cdecl]<IntPtr, byte*, int, int>)Export("note");
                _audio = (delegate* unmanaged[Cdecl]<IntPtr, short*, int, int*, int>)Export("audio");
                _frame = (delegate* unmanaged[Cdecl]<IntPtr, uint*, int, int*, int*, int*, int*, int*, int>)Export("frame");
                _touch = (delegate* unmanaged[Cdecl]<IntPtr, int, int, int, void>)Export("touch");
                _inject = (delegate* unmanaged[Cdecl]<IntPtr, byte*, void>)Export("inject");
                _netClients = (delegate* unmanaged[Cdecl]<IntPtr, int>)Export("net_clients");
                _status = (delegate* unmanaged[Cdecl]<IntPtr, byte*, int, int*, int>)Export("status");
                _h = create();
                if (_h == IntPtr.Zero) throw new InvalidOperationException("прошивка не создала прибор: " + dll);
            }
            catch
            {
                NativeLibrary.Free(_lib);
                throw;
            }
        }

        private IntPtr Export(string name) { return NativeLibrary.GetExport(_lib, "cores3emu_" + name); }

        /// <summary>Обработчик обменов прошивки по I2C: (SDA, SCL, адрес, что пишет, что ждёт в ответ) → 0 при ответе.</summary>
        public void OnI2c(Func<int, int, int, byte[], byte[], int> handler)
        {
            _i2c = handler;
            if (!_self.IsAllocated) _self = GCHandle.Alloc(this);
            _setI2c(_h, &I2c, GCHandle.ToIntPtr(_self));
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static int I2c(IntPtr user, int sda, int scl, int addr, byte* w, int wn, byte* r, int rn)
        {
            // An exception may not cross back into the firmware: the transaction then fails.
            try
            {
                var self = (EmuNative)GCHandle.FromIntPtr(user).Target;
                // a write-only or read-only transfer may pass NULL for the empty side
                byte[] wb = new ReadOnlySpan<byte>(w, Math.Max(0, wn)).ToArray(), rb = new byte[Math.Max(0, rn)];
                int status = self._i2c(sda, scl, addr, wb, rb);
                rb.CopyTo(new Span<byte>(r, rb.Length));
                return status;
            }
            catch { return 4; }
        }

        public void SetEnv(ref EmuEnv env) { fixed (EmuEnv* e = &env) _setEnv(_h, e); }

        /// <summary>Продвинуть часы прошивки на us микросекунд.</summary>
        public void Run(ulong us) { _run(_h, us); }

        /// <summary>Выполнить n проходов loop() сейчас.</summary>
        public void Loop(int n) { _loop(_h, n); }

        /// <summary>Часы прошивки, мкс.</summary>
        public ulong NowUs { get { return _nowUs(_h); } }

        public void PinInput(int gpio, int level, double volts) { _pinInput(_h, gpio, level, volts); }

        public EmuPinInfo Pin(int gpio)
        {
            EmuPinInfo p;
            if (_pinGet(_h, gpio, &p) == 0) p = new EmuPinInfo();
            return p;
        }

        public void UartRx(int gpio, byte[] data) { fixed (byte* d = data) _uartRx(_h, gpio, d, data.Length); }

        public void UsbWrite(byte[] data) { fixed (byte* d = data) _usbWrite(_h, d, data.Length); }

        /// <summary>Всё, что прошивка вывела в порт USB с прошлого раза.</summary>
        public string UsbTake()
        {
            var all = new MemoryStream();
            byte[] buf = new byte[4096];
            int n;
            fixed (byte* b = buf)
                do { n = Math.Max(0, Math.Min(buf.Length, _usbRead(_h, b, buf.Length))); all.Write(buf, 0, n); }
                while (n == buf.Length);
            // decoded once, so a character cut between two reads stays whole
            return Encoding.UTF8.GetString(all.ToArray());
        }

        /// <summary>Следующая строка журнала прошивки; null — строк нет.</summary>
        public string NoteTake()
        {
            byte[] buf = new byte[1024];
            int n;
            fixed (byte* b = buf) n = _note(_h, b, buf.Length);
            return n < 0 ? null : Encoding.UTF8.GetString(buf, 0, Math.Min(n, buf.Length - 1));
        }

        /// <summary>Отсчёты динамика с прошлого раза; null — тишина.</summary>
        public short[] AudioTake(out int rate)
        {
            short[] buf = new short[16384];
            int n, hz;
            fixed (short* b = buf) n = _audio(_h, b, buf.Length, &hz);
            rate = hz;
            if (n <= 0) return null;
            Array.Resize(ref buf, Math.Min(n, buf.Length));
            return buf;
        }

        /// <summary>Кадр экрана (0xAARRGGBB), поворот и включён ли экран.</summary>
        public bool Frame(uint[] px, out int w, out int h, out int rot, out bool lcd)
        {
            int brightness;
            return Frame(px, out w, out h, out rot, out lcd, out brightness);
        }

        /// <summary>Кадр экрана вместе с подсветкой 0–255.</summary>
        public bool Frame(uint[] px, out int w, out int h, out int rot, out bool lcd, out int brightness)
        {
            int ww, hh, r, br, on, ok;
            fixed (uint* p = px) ok = _frame(_h, p, px.Length, &ww, &hh, &r, &br, &on);
            w = ww; h = hh; rot = r; brightness = br; lcd = on != 0;
            return ok != 0;
        }

        public void Touch(int x, int y, bool down) { _touch(_h, x, y, down ? 1 : 0); }

        /// <summary>Передать прошивке метку (строку вида «I,emulator,…»).</summary>
        public void Inject(string line)
        {
            byte[] s = Encoding.UTF8.GetBytes(line + "\0");
            fixed (byte* p = s) _inject(_h, p);
        }

        /// <summary>Программ, подключённых к серверу прошивки по Wi-Fi.</summary>
        public int NetClients { get { return _netClients(_h); } }

        /// <summary>Строка состояния прошивки и её источник (0 — сама среда, 1 — скетч).</summary>
        public string Status(out int src)
        {
            byte[] buf = new byte[512];
            int n, s;
            fixed (byte* b = buf) n = _status(_h, b, buf.Length, &s);
            src = s;
            return Encoding.UTF8.GetString(buf, 0, Math.Max(0, Math.Min(n, buf.Length - 1)));
        }

        /// <summary>Уничтожает прибор и выгружает библиотеку; повторный вызов ничего не делает.</summary>
        public void Dispose()
        {
            if (_h != IntPtr.Zero) { _destroy(_h); _h = IntPtr.Zero; }
            if (_self.IsAllocated) _self.Free();
            if (_lib != IntPtr.Zero) { NativeLibrary.Free(_lib); _lib = IntPtr.Zero; }
        }
    }
}
