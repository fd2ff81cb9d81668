/*
 * Wraps one native emulator instance behind a handle created in the constructor and freed in
 * Dispose, and every instance member passes that handle to a C export. Before any export is
 * called, EnsureLoaded loads the library by full path from the ArduinoEmu folder beside this
 * assembly, so the DllImport name binds to that copy. Strings go to native code as NUL-terminated
 * UTF-8 arrays built by Utf8z. They come back either as C string pointers read by Utf8 or copied
 * into fixed buffers whose returned count is clamped before decoding. Serial byte streams are
 * pulled in chunks by Drain, and native log lines arrive through a callback that raises the Log
 * event.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SchemeEditor.ArduinoEmu
{
    /// <summary>
    /// Обертка над C ABI из arduinoemu.dll. Библиотека лежит в подкаталоге ArduinoEmu рядом с
    /// редактором.
    /// </summary>
    public sealed class ArduinoNative : IDisposable
    {
        /// <summary>
        /// Every import below names this file, and the library is located by EnsureLoaded rather
        /// than by the default DLL search.
        /// </summary>
        private const string Dll = "arduinoemu.dll";
        private const CallingConvention C = CallingConvention.Cdecl;

        public const int StateStopped = 0;
        public const int StateRunning = 1;
        public const int StateHalted = 2;
        /// <summary>
        /// Board ids for the board argument of the constructor, BoardName and BoardFqbn.
        /// </summary>
        public const int Uno = 0;
        public const int Nano = 1;
        public const int ProMini5V = 2;
        public const int ProMini3V3 = 3;
        public const int Mega = 4;
        public const int Leonardo = 5;
        public const int Micro = 6;
        /// <summary>
        /// Pin function codes, as reported through the func output of GetPin.
        /// </summary>
        public const int FuncGpio = 0;
        public const int FuncTimer = 1;
        public const int FuncUartTx = 2;
        public const int FuncUartRx = 3;
        public const int FuncSpi = 4;
        public const int FuncI2c = 5;
        public const int FuncUsb = 6;
        public const int FuncAnalog = 7;

        /// <summary>
        /// Used only by EnsureLoaded to load the library from an explicit path. SetLastError lets
        /// the failure code be read with Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string path);

        [DllImport(Dll, CallingConvention = C)] private static extern IntPtr arduinoemu_board_name(int board);
        [DllImport(Dll, CallingConvention = C)] private static extern IntPtr arduinoemu_board_fqbn(int board);
        [DllImport(Dll, CallingConvention = C)] private static extern IntPtr arduinoemu_create(int board, double hz);
        [DllImport(Dll, CallingConvention = C)] private static extern void arduinoemu_destroy(IntPtr e);
        [DllImport(Dll, CallingConvention = C)] private static extern void arduinoemu_set_log_callback(IntPtr e, LogCb cb, IntPtr user);

        [DllImport(Dll, CallingConvention = C)] private static extern IntPtr arduinoemu_chip_name(IntPtr e);
        [DllImport(Dll, CallingConvention = C)] private static extern double arduinoemu_clock_hz(IntPtr e);
        /// <summary>
        /// Paths, names and keys go in as NUL-terminated UTF-8 byte arrays from Utf8z, not as
        /// marshalled strings.
        /// </summary>
        [DllImport(Dll, CallingConvention = C)] private static extern int arduinoemu_load_firmware(IntPtr e, byte[] path);
        [DllImport(Dll, CallingConvention = C)] private static extern void arduinoemu_reset(IntPtr e, int kind);
        [DllImport(Dll, CallingConvention = C)] private static extern int arduinoemu_run(IntPtr e, ulong us);
        [DllImport(Dll, CallingConvention = C)] private static extern ulong arduinoemu_time_us(IntPtr e);
        [DllImport(Dll, CallingConvention = C)] private static extern int arduinoemu_state(IntPtr e);
        [DllImport(Dll, CallingConvention = C)] private static extern IntPtr arduinoemu_last_error(IntPtr e);
        [DllImport(Dll, CallingConvention = C)] private static extern uint arduinoemu_reset_count(IntPtr e);
        [DllImport(Dll, CallingConvention = C)] private static extern int arduinoemu_sleeping(IntPtr e, out double share);

        [DllImport(Dll, CallingConvention = C)] private static extern void arduinoemu_set_vcc(IntPtr e, double v);
        [DllImport(Dll, CallingConvention = C)] private static extern void arduinoemu_set_aref(IntPtr e, double v);
        [DllImport(Dll, CallingConvention = C)] private static extern void arduinoemu_set_temperature(IntPtr e, double c);
        [DllImport(Dll, CallingConvention = C)] private static extern int arduinoemu_pin_count(IntPtr e);
        /// <summary>
        /// Exports taking buf and len fill a caller-owned buffer and return a count, and the
        /// wrappers below clamp that count before decoding.
        /// </summary>
        [DllImport(Dll, CallingConvention = C)] private static extern int arduinoemu_pin_name(IntPtr e, int pin, byte[] buf, int len);
        [DllImport(Dll, CallingConvention = C)] private static extern int arduinoemu_pin_find(IntPtr e, byte[] name);
        [DllImport(Dll, CallingConvention = C)] private static extern void arduinoemu_pin_set_input(IntPtr e, int pin, int level);
        [DllImport(Dll, CallingConvention = C)] private static extern void arduinoemu_pin_set_volts(IntPtr e, int pin, double v);
        [DllImport(Dll, CallingConvention = C)] private static extern int arduinoemu_pin_get(IntPtr e, int pin, out int level, out int pull, out int func);
        [DllImport(Dll, CallingConvention = C)] private static extern int arduinoemu_pin_get_pwm(IntPtr e, int pin, out double freq, out double duty);

        [DllImport(Dll, CallingConvention = C)] private static extern int arduinoemu_serial_count(IntPtr e);
        [DllImport(Dll, CallingConvention = C)] private static extern int arduinoemu_serial_name(IntPtr e, int port, byte[] buf, int len);
        [DllImport(Dll, CallingConvention = C)] private static extern void arduinoemu_serial_write(IntPtr e, int port, byte[] data, int len);
        [DllImport(Dll, CallingConvention = C)] private static extern int arduinoemu_serial_read(IntPtr e, int port, byte[] buf, int max);
        [DllImport(Dll, CallingConvention = C)] private static extern void arduinoemu_serial_pins(IntPtr e, int port, out int tx, out int rx);
        [DllImport(Dll, CallingConvention = C)] private static extern int arduinoemu_serial_status(IntPtr e, int port, byte[] buf, int len);
        [DllImport(Dll, CallingConvention = C)] private static extern void arduinoemu_soft_uart_watch(IntPtr e, int pin, int on);
        [DllImport(Dll, CallingConvention = C)] private static extern int arduinoemu_soft_uart_read(IntPtr e, int pin, byte[] buf, int max);
        [DllImport(Dll, CallingConvention = C)] private static extern void arduinoemu_soft_uart_write(IntPtr e, int pin, byte[] data, int len);
        [DllImport(Dll, CallingConvention = C)] private static extern int arduinoemu_soft_uart_baud(IntPtr e, int pin);

        [DllImport(Dll, CallingConvention = C)] private static extern int arduinoemu_eeprom_save(IntPtr e, byte[] path);
        [DllImport(Dll, CallingConvention = C)] private static extern int arduinoemu_eeprom_load(IntPtr e, byte[] path);
        [DllImport(Dll, CallingConvention = C)] private static extern int arduinoemu_eeprom_dirty(IntPtr e);

        [DllImport(Dll, CallingConvention = C)] private static extern int arduinoemu_dev_add_i2c(IntPtr e, byte[] type, int addr);
        [DllImport(Dll, CallingConvention = C)] private static extern int arduinoemu_dev_add_behind(IntPtr e, int hub, int ch, byte[] type, int addr);
        [DllImport(Dll, CallingConvention = C)] private static extern void arduinoemu_dev_set(IntPtr e, int id, byte[] key, double v);
        [DllImport(Dll, CallingConvention = C)] private static extern double arduinoemu_dev_get(IntPtr e, int id, byte[] key);
        [DllImport(Dll, CallingConvention = C)] private static extern void arduinoemu_dev_clear(IntPtr e);

        [DllImport(Dll, CallingConvention = C)] private static extern int arduinoemu_usb_state(IntPtr e);
        [DllImport(Dll, CallingConvention = C)] private static extern int arduinoemu_usb_info(IntPtr e, byte[] buf, int len);
        [DllImport(Dll, CallingConvention = C)] private static extern void arduinoemu_usb_cable(IntPtr e, int on);

        [DllImport(Dll, CallingConvention = C)] private static extern int arduinoemu_status(IntPtr e, byte[] buf, int len);
        [DllImport(Dll, CallingConvention = C)] private static extern int arduinoemu_dump_cpu(IntPtr e, byte[] buf, int len);

        /// <summary>
        /// Cdecl matches the imports. line is a C string pointer decoded with Utf8, and user is
        /// always passed as zero here.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void LogCb(IntPtr user, IntPtr line);

        private IntPtr _h;
        /// <summary>
        /// Kept in a field because native code holds only a raw function pointer to this delegate.
        /// Without this reference the garbage collector could free the delegate while the emulator
        /// still calls it.
        /// </summary>
        private readonly LogCb _logCb;
        public event Action<string> Log;

        private static bool _loaded;

        public ArduinoNative(int board)
        {
            // Must run before arduinoemu_create, otherwise the import would fall back to the
            // default DLL search.
            EnsureLoaded();
            _h = arduinoemu_create(board, 0);
            // A zero handle means creation failed, so no half-built instance is returned.
            if (_h == IntPtr.Zero) throw new InvalidOperationException("эмулятор Arduino не создался");
            // Log is copied to a local first, so an unsubscribe between the null test and the call
            // cannot throw. Lines that arrive with no subscribers are dropped.
            _logCb = (u, line) => { var l = Log; if (l != null) l(Utf8(line)); };
            arduinoemu_set_log_callback(_h, _logCb, IntPtr.Zero);
        }

        public static string DllPath
        {
            get
            {
                // GetDirectoryName returns null for a root path, and then the current directory is
                // used. The result is the assembly folder plus ArduinoEmu\arduinoemu.dll.
                string dir = Path.GetDirectoryName(typeof(ArduinoNative).Assembly.Location) ?? ".";
                return Path.Combine(dir, "ArduinoEmu", Dll);
            }
        }

        // Грузим библиотеку сами, по полному пути, до первого вызова.
        private static void EnsureLoaded()
        {
            // _loaded is set only after a successful load, so a missing or failing library throws
            // again on every later attempt.
            if (_loaded) return;
            string path = DllPath;
            if (!File.Exists(path)) throw new FileNotFoundException("нет библиотеки эмулятора: " + path);
            // Once the module is loaded under its file name, later DllImport calls resolve to this
            // already loaded module.
            if (LoadLibraryW(path) == IntPtr.Zero)
                throw new InvalidOperationException("не загрузилась " + path + " (код " + Marshal.GetLastWin32Error() + ")");
            _loaded = true;
        }

        /// <summary>
        /// Static, so these load the library themselves and need no emulator instance.
        /// </summary>
        public static string BoardName(int board) { EnsureLoaded(); return Utf8(arduinoemu_board_name(board)); }
        public static string BoardFqbn(int board) { EnsureLoaded(); return Utf8(arduinoemu_board_fqbn(board)); }

        public bool Load(string path, out string error)
        {
            error = null;
            // The native call returns nonzero on success, leaving error null. On failure the
            // reason is read from last_error.
            if (arduinoemu_load_firmware(_h, Utf8z(path)) != 0) return true;
            error = Utf8(arduinoemu_last_error(_h));
            return false;
        }

        /// <summary>
        /// external maps to reset kind 1, otherwise 0.
        /// </summary>
        public void Reset(bool external) { arduinoemu_reset(_h, external ? 1 : 0); }
        public int Run(ulong us) { return arduinoemu_run(_h, us); }
        public ulong TimeUs { get { return arduinoemu_time_us(_h); } }
        public int State { get { return arduinoemu_state(_h); } }
        public string LastError { get { return Utf8(arduinoemu_last_error(_h)); } }
        public uint ResetCount { get { return arduinoemu_reset_count(_h); } }
        public string Chip { get { return Utf8(arduinoemu_chip_name(_h)); } }
        public double ClockHz { get { return arduinoemu_clock_hz(_h); } }
        public bool Sleeping(out double share) { return arduinoemu_sleeping(_h, out share) != 0; }

        public void SetVcc(double v) { arduinoemu_set_vcc(_h, v); }
        public void SetAref(double v) { arduinoemu_set_aref(_h, v); }
        public void SetTemperature(double c) { arduinoemu_set_temperature(_h, c); }

        public int PinCount { get { return arduinoemu_pin_count(_h); } }
        /// <summary>
        /// The count is clamped to 0..63. A negative result yields an empty string, and a count of
        /// 64 or more is cut to 63 bytes, so the last buffer byte is never decoded.
        /// </summary>
        public string PinName(int pin) { byte[] b = new byte[64]; int n = arduinoemu_pin_name(_h, pin, b, b.Length); return Encoding.UTF8.GetString(b, 0, Math.Max(0, Math.Min(n, b.Length - 1))); }
        public int PinFind(string name) { return arduinoemu_pin_find(_h, Utf8z(name)); }
        public void SetInput(int pin, int level) { arduinoemu_pin_set_input(_h, pin, level); }
        public void SetVolts(int pin, double v) { arduinoemu_pin_set_volts(_h, pin, v); }
        public bool GetPin(int pin, out int level, out int pull, out int func) { return arduinoemu_pin_get(_h, pin, out level, out pull, out func) != 0; }
        public bool GetPwm(int pin, out double freq, out double duty) { return arduinoemu_pin_get_pwm(_h, pin, out freq, out duty) != 0; }

        public int SerialCount { get { return arduinoemu_serial_count(_h); } }
        /// <summary>
        /// Same clamp as PinName with 128-byte buffers, so at most 127 bytes are decoded.
        /// </summary>
        public string SerialName(int port) { byte[] b = new byte[128]; int n = arduinoemu_serial_name(_h, port, b, b.Length); return Encoding.UTF8.GetString(b, 0, Math.Max(0, Math.Min(n, b.Length - 1))); }
        public string SerialStatus(int port) { byte[] b = new byte[128]; int n = arduinoemu_serial_status(_h, port, b, b.Length); return Encoding.UTF8.GetString(b, 0, Math.Max(0, Math.Min(n, b.Length - 1))); }
        /// <summary>
        /// Null or empty data is skipped without a native call. SoftWrite does the same.
        /// </summary>
        public void SerialWrite(int port, byte[] data) { if (data != null && data.Length > 0) arduinoemu_serial_write(_h, port, data, data.Length); }
        /// <summary>
        /// Returns null, not an empty array, when the first read yields nothing.
        /// </summary>
        public byte[] SerialTake(int port) { return Drain((buf, n) => arduinoemu_serial_read(_h, port, buf, n)); }
        public void SerialPins(int port, out int tx, out int rx) { arduinoemu_serial_pins(_h, port, out tx, out rx); }

        public void SoftWatch(int pin, bool on) { arduinoemu_soft_uart_watch(_h, pin, on ? 1 : 0); }
        public byte[] SoftTake(int pin) { return Drain((buf, n) => arduinoemu_soft_uart_read(_h, pin, buf, n)); }
        public void SoftWrite(int pin, byte[] data) { if (data != null && data.Length > 0) arduinoemu_soft_uart_write(_h, pin, data, data.Length); }
        public int SoftBaud(int pin) { return arduinoemu_soft_uart_baud(_h, pin); }

        /// <summary>
        /// Calls read with a 4096-byte buffer and appends each chunk. Another read happens only
        /// when the previous one filled the whole buffer. Example: reads of 4096 then 904 return
        /// 5000 bytes, while a first read of 0 or less returns null.
        /// </summary>
        private static byte[] Drain(Func<byte[], int, int> read)
        {
            byte[] buf = new byte[4096]; MemoryStream m = null;
            int n;
            do
            {
                n = read(buf, buf.Length);
                if (n <= 0) break;
                if (m == null) m = new MemoryStream();
                m.Write(buf, 0, n);
            } while (n >= buf.Length);
            return m == null ? null : m.ToArray();
        }

        public bool SaveEeprom(string path) { return arduinoemu_eeprom_save(_h, Utf8z(path)) != 0; }
        public bool LoadEeprom(string path) { return arduinoemu_eeprom_load(_h, Utf8z(path)) != 0; }
        public bool EepromDirty { get { return arduinoemu_eeprom_dirty(_h) != 0; } }

        /// <summary>
        /// Type names go as NUL-terminated UTF-8, and the native return value is passed back
        /// unchanged.
        /// </summary>
        public int DevAddI2c(string type, int addr) { return arduinoemu_dev_add_i2c(_h, Utf8z(type), addr); }
        public int DevAddBehind(int hubId, int channel, string type, int addr) { return arduinoemu_dev_add_behind(_h, hubId, channel, Utf8z(type), addr); }
        /// <summary>
        /// keyZ must already be NUL-terminated. Key builds it once, so callers can reuse the same
        /// array across many DevSet and DevGet calls.
        /// </summary>
        public void DevSet(int id, byte[] keyZ, double value) { arduinoemu_dev_set(_h, id, keyZ, value); }
        public double DevGet(int id, byte[] keyZ) { return arduinoemu_dev_get(_h, id, keyZ); }
        public void DevClear() { arduinoemu_dev_clear(_h); }
        public static byte[] Key(string s) { return Utf8z(s); }

        public int UsbState { get { return arduinoemu_usb_state(_h); } }
        /// <summary>
        /// 1024-byte buffer, so at most 1023 bytes of USB info are decoded.
        /// </summary>
        public string UsbInfo { get { byte[] b = new byte[1024]; int n = arduinoemu_usb_info(_h, b, b.Length); return Encoding.UTF8.GetString(b, 0, Math.Max(0, Math.Min(n, b.Length - 1))); } }
        public void UsbCable(bool on) { arduinoemu_usb_cable(_h, on ? 1 : 0); }

        /// <summary>
        /// 8192-byte buffer, so longer status text is cut to 8191 bytes. DumpCpu does the same with
        /// 2048.
        /// </summary>
        public string Status { get { byte[] b = new byte[8192]; int n = arduinoemu_status(_h, b, b.Length); return Encoding.UTF8.GetString(b, 0, Math.Max(0, Math.Min(n, b.Length - 1))); } }
        public string DumpCpu() { byte[] b = new byte[2048]; int n = arduinoemu_dump_cpu(_h, b, b.Length); return Encoding.UTF8.GetString(b, 0, Math.Max(0, Math.Min(n, b.Length - 1))); }

        public void Dispose()
        {
            // The handle is zeroed after destroy, so a second Dispose does nothing.
            if (_h != IntPtr.Zero) { arduinoemu_destroy(_h); _h = IntPtr.Zero; }
        }

        /// <summary>
        /// Appends the NUL terminator that C strings need, and UTF-8 encodes it as a single zero
        /// byte.
        /// </summary>
        private static byte[] Utf8z(string s) { return Encoding.UTF8.GetBytes(s + "\0"); }

        private static string Utf8(IntPtr p)
        {
            // A null pointer decodes to an empty string.
            if (p == IntPtr.Zero) return "";
            int n = 0;
            while (Marshal.ReadByte(p, n) != 0) n++;
            byte[] b = new byte[n];
            Marshal.Copy(p, b, 0, n);
            return Encoding.UTF8.GetString(b);
        }
    }
}
