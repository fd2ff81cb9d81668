/*
 * Wraps a native ESP32-S3 emulator DLL in a single disposable object that owns one native instance
 * handle. The library is loaded by full path once per process, then every call passes that handle
 * to a cdecl export. Strings go to native code as NUL-terminated UTF-8 byte arrays, and they come
 * back either as NUL-terminated pointers or as length-returning buffer fills that are clamped
 * before decoding. Native log lines reach managed code through a callback delegate, which is kept
 * alive for the lifetime of the object. The handle must come from the constructor, and it is only
 * released by Dispose.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SchemeEditor.Esp32Emu
{
    /// <summary>C-обёртка над esp32s3emu.dll: эмулятор ESP32-S3.</summary>
    public sealed class Esp32Native : IDisposable
    {
        #region Загрузка библиотеки

        /// <summary>
        /// Loading the DLL by its full path before any P/Invoke call lets the later imports by bare
        /// file name bind to the module that is already loaded, instead of searching the default
        /// DLL path.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string path);

        /// <summary>
        /// Shared by all instances and set only after a successful load, so a failed attempt is
        /// tried again on the next construction.
        /// </summary>
        private static bool _loaded;

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            string file = DllPath;
            if (!File.Exists(file))
                throw new FileNotFoundException("нет библиотеки эмулятора: " + file);
            // GetLastWin32Error returns the loader's error code here because the import declares
            // SetLastError = true.
            if (LoadLibraryW(file) == IntPtr.Zero)
                throw new InvalidOperationException("не загрузилась " + file + " (код " +
                    Marshal.GetLastWin32Error() + ")");
            _loaded = true;
        }

        #endregion
        #region P/Invoke

        /// <summary>
        /// Used both as the import name and as the file name inside DllPath, so the preloaded file
        /// and the imported module are the same one.
        /// </summary>
        private const string Dll = "esp32s3emu.dll";

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr esp32emu_create(int flashMb, int psramMb);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void esp32emu_destroy(IntPtr e);

        /// <summary>
        /// Path arguments of this kind are always built by Utf8z, so native code receives
        /// NUL-terminated UTF-8.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int esp32emu_load_firmware(IntPtr e, byte[] path);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void esp32emu_reset(IntPtr e);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int esp32emu_run(IntPtr e, ulong us);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern ulong esp32emu_time_us(IntPtr e);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int esp32emu_state(IntPtr e);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr esp32emu_last_error(IntPtr e);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint esp32emu_reset_count(IntPtr e);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern ulong esp32emu_instructions(IntPtr e);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int esp32emu_save_flash(IntPtr e, byte[] path);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int esp32emu_load_flash(IntPtr e, byte[] path);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void esp32emu_set_mac(IntPtr e, byte[] mac);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void esp32emu_serial_write(IntPtr e, int port, byte[] data, int len);

        /// <summary>
        /// Returns the number of bytes it placed in buf, at most max; SerialTake treats zero or a
        /// negative value as nothing to read.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int esp32emu_serial_read(IntPtr e, int port, byte[] buf, int max);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void esp32emu_gpio_set_input(IntPtr e, int gpio, int level);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int esp32emu_gpio_get(IntPtr e, int gpio, out int level, out int pull, out int signal);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int esp32emu_gpio_get_pwm(IntPtr e, int gpio, out double freq, out double duty);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void esp32emu_adc_set(IntPtr e, int gpio, double volts);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void esp32emu_uart_pins(IntPtr e, int port, out int tx, out int rx);

        /// <summary>
        /// The delegate passed here must stay reachable while native code holds its pointer, which
        /// is why the constructor keeps it in _logCb.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void esp32emu_set_log_callback(IntPtr e, LogCb cb, IntPtr user);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void LogCb(IntPtr user, IntPtr line);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void esp32emu_set_board(IntPtr e, int board);

        /// <summary>
        /// Fills at most max pixels into argb and reports the frame size, the brightness and a
        /// frame counter through the out parameters.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int esp32emu_screen(IntPtr e, uint[] argb, int max,
            out int w, out int h, out int brightness, out uint frame);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void esp32emu_touch(IntPtr e, int x, int y, int down);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void esp32emu_set_sd_folder(IntPtr e, byte[] path);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void esp32emu_wifi_networks(IntPtr e, int any);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int esp32emu_host_port(IntPtr e, int port);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int esp32emu_net_status(IntPtr e, byte[] buf, int len);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void esp32emu_ble_strap(IntPtr e, int present, double bpm);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void esp32emu_can_bus(IntPtr e, int id);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int esp32emu_can_status(IntPtr e, out int state, out int tec, out int rec,
            out int bitrate, out int tx, out int rx);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int esp32emu_leds(IntPtr e, int gpio, uint[] rgb, int max);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint esp32emu_leds_frame(IntPtr e, int gpio);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int esp32emu_camera_status(IntPtr e, out int model, out int w, out int h,
            out int format, out double fps, out uint frames);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int esp32emu_usb_state(IntPtr e);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int esp32emu_usb_info(IntPtr e, byte[] buf, int len);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int esp32emu_dump_cpu(IntPtr e, int core, byte[] buf, int len);

        #endregion
        /// <summary>
        /// Values compared against State.
        /// </summary>
        public const int StateStopped = 0;
        public const int StateRunning = 1;
        public const int StateHalted = 2;
        /// <summary>
        /// Port number for SerialTake, SerialWrite and UartPins, next to the UART ports.
        /// </summary>
        public const int PortUsb = 3;
        /// <summary>
        /// Values for SetBoard.
        /// </summary>
        public const int BoardDevKitC = 0;
        public const int BoardCoreS3 = 1;

        /// <summary>
        /// Native instance handle; Dispose sets it back to zero.
        /// </summary>
        private IntPtr _h;
        /// <summary>
        /// Held in a field so the garbage collector cannot collect the delegate while the native
        /// side still calls it.
        /// </summary>
        private readonly LogCb _logCb;

        /// <summary>
        /// Raised once for each line passed to the native log callback; a null line pointer arrives
        /// as an empty string.
        /// </summary>
        public event Action<string> Log;

        public Esp32Native(int flashMb, int psramMb)
        {
            // Must run before the first native call, otherwise the imports would resolve by bare
            // name without the preload.
            EnsureLoaded();
            _h = esp32emu_create(flashMb, psramMb);
            if (_h == IntPtr.Zero)
                throw new InvalidOperationException("эмулятор ESP32-S3 не создался");
            // Copying Log into a local first means an unsubscribe between the null check and the
            // call cannot cause a null invocation.
            _logCb = (u, line) => { var b = Log; if (b != null) b(Utf8(line)); };
            esp32emu_set_log_callback(_h, _logCb, IntPtr.Zero);
        }

        /// <summary>
        /// Resolves to an Esp32Emu subfolder beside this assembly; "." is used if the directory
        /// cannot be determined.
        /// </summary>
        public static string DllPath
        {
            get
            {
                return Path.Combine(Path.GetDirectoryName(typeof(Esp32Native).Assembly.Location) ?? ".",
                    "Esp32Emu", Dll);
            }
        }

        /// <summary>
        /// SD subfolder next to the DLL.
        /// </summary>
        public static string SdFolder
        {
            get { return Path.Combine(Path.GetDirectoryName(DllPath) ?? ".", "SD"); }
        }

        /// <summary>
        /// A nonzero native result means success and leaves error null; on failure the native
        /// last-error text is copied out.
        /// </summary>
        public bool Load(string path, out string error)
        {
            error = null;
            if (esp32emu_load_firmware(_h, Utf8z(path)) != 0) return true;
            error = Utf8(esp32emu_last_error(_h));
            return false;
        }

        /// <summary>
        /// Like SaveFlash, this treats a nonzero native result as success.
        /// </summary>
        public bool LoadFlash(string path)
        {
            return esp32emu_load_flash(_h, Utf8z(path)) != 0;
        }

        public bool SaveFlash(string path)
        {
            return esp32emu_save_flash(_h, Utf8z(path)) != 0;
        }

        public void Reset()
        {
            esp32emu_reset(_h);
        }

        /// <summary>
        /// Advances emulation by the given number of microseconds and returns the native result
        /// code unchanged.
        /// </summary>
        public int Run(ulong us)
        {
            return esp32emu_run(_h, us);
        }

        public ulong TimeUs { get { return esp32emu_time_us(_h); } }
        public int State { get { return esp32emu_state(_h); } }
        public string LastError { get { return Utf8(esp32emu_last_error(_h)); } }
        public uint ResetCount { get { return esp32emu_reset_count(_h); } }
        public ulong Instructions { get { return esp32emu_instructions(_h); } }

        public void SetMac(byte[] mac)
        {
            esp32emu_set_mac(_h, mac);
        }

        public void SetBoard(int board)
        {
            esp32emu_set_board(_h, board);
        }

        /// <summary>
        /// Uses argb.Length as the pixel limit, so the caller sizes the buffer; argb must not be
        /// null.
        /// </summary>
        public bool Screen(uint[] argb, out int w, out int h, out int brightness, out uint frame)
        {
            return esp32emu_screen(_h, argb, argb.Length, out w, out h,
                out brightness, out frame) != 0;
        }

        public void Touch(int x, int y, bool down)
        {
            esp32emu_touch(_h, x, y, down ? 1 : 0);
        }

        public void SetSdFolder(string path)
        {
            // Utf8z(null) would yield a single NUL byte, so null is checked here to pass a null
            // pointer instead.
            esp32emu_set_sd_folder(_h, path == null ? null : Utf8z(path));
        }

        public void WifiNetworks(bool any)
        {
            esp32emu_wifi_networks(_h, any ? 1 : 0);
        }

        public int HostPort(int devicePort)
        {
            return esp32emu_host_port(_h, devicePort);
        }

        /// <summary>
        /// Returns at most 511 bytes of text. For example, a native result of 600 decodes 511
        /// bytes, and a result of -1 decodes nothing and gives an empty string.
        /// </summary>
        public string NetStatus
        {
            get
            {
                var b = new byte[512];
                int n = esp32emu_net_status(_h, b, b.Length);
                // The last buffer byte is never decoded, and negative counts are raised to zero.
                return Encoding.UTF8.GetString(b, 0, Math.Max(
                    0, Math.Min(n, b.Length - 1)));
            }
        }

        public void CanBus(int id)
        {
            esp32emu_can_bus(_h, id);
        }

        public bool CanStatus(out int state, out int tec, out int rec, out int bitrate,
            out int tx, out int rx)
        {
            return esp32emu_can_status(_h, out state, out tec, out rec,
                out bitrate, out tx, out rx) != 0;
        }

        /// <summary>
        /// Returns null when the frame counter for the pin is zero or no colours are reported;
        /// otherwise it returns at most 256 entries, trimmed to the reported count.
        /// </summary>
        public uint[] Leds(int gpio)
        {
            if (esp32emu_leds_frame(_h, gpio) == 0) return null;
            var buf = new uint[256];
            int n = esp32emu_leds(_h, gpio, buf, buf.Length);
            if (n <= 0) return null;
            // Clamps the count so that a native result above 256 still yields the full 256-entry
            // buffer rather than throwing.
            Array.Resize(ref buf, Math.Min(n, buf.Length));
            return buf;
        }

        public bool CameraStatus(out int model, out int w, out int h, out int format,
            out double fps, out uint frames)
        {
            return esp32emu_camera_status(_h, out model, out w, out h, out format,
                out fps, out frames) != 0;
        }

        public int UsbState { get { return esp32emu_usb_state(_h); } }

        /// <summary>
        /// Reads the same way as NetStatus but with a 4096-byte buffer, so it returns at most 4095
        /// bytes.
        /// </summary>
        public string UsbInfo
        {
            get
            {
                var b = new byte[4096];
                int n = esp32emu_usb_info(_h, b, b.Length);
                return Encoding.UTF8.GetString(b, 0, Math.Max(0, Math.Min(n, b.Length - 1)));
            }
        }

        public void Strap(bool present, double bpm)
        {
            esp32emu_ble_strap(_h, present ? 1 : 0, bpm);
        }

        /// <summary>
        /// Drains everything buffered on the port and returns null when nothing was there. For
        /// example, with 5000 bytes pending the first read returns 4096 and loops again, the second
        /// returns 904 and stops, and 5000 bytes are returned.
        /// </summary>
        public byte[] SerialTake(int port)
        {
            var buf = new byte[4096];
            MemoryStream ms = null;
            int n;
            do
            {
                n = esp32emu_serial_read(_h, port, buf, buf.Length);
                if (n <= 0) break;
                if (ms == null) ms = new MemoryStream();
                ms.Write(buf, 0, n);
            } while (n >= buf.Length);
            return ms == null ? null : ms.ToArray();
        }

        /// <summary>
        /// Null or empty data makes no native call.
        /// </summary>
        public void SerialWrite(int port, byte[] data)
        {
            if (data != null && data.Length > 0)
                esp32emu_serial_write(_h, port, data, data.Length);
        }

        public void SetInput(int gpio, int level)
        {
            esp32emu_gpio_set_input(_h, gpio, level);
        }

        /// <summary>
        /// Returns whether native code reported the pin; level, pull and signal are whatever the
        /// native call wrote.
        /// </summary>
        public bool GetPin(int gpio, out int level, out int pull, out int signal)
        {
            return esp32emu_gpio_get(_h, gpio, out level, out pull, out signal) != 0;
        }

        public bool GetPwm(int gpio, out double freq, out double duty)
        {
            return esp32emu_gpio_get_pwm(_h, gpio, out freq, out duty) != 0;
        }

        public void SetAdc(int gpio, double volts)
        {
            esp32emu_adc_set(_h, gpio, volts);
        }

        public void UartPins(int port, out int tx, out int rx)
        {
            esp32emu_uart_pins(_h, port, out tx, out rx);
        }

        #region Устройства с протоколами

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int esp32emu_dev_add_i2c(IntPtr e, byte[] type, int sdaGpio, int sclGpio, int addr);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int esp32emu_dev_add_behind(IntPtr e, int hubId, int channel, byte[] type, int addr);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void esp32emu_dev_set(IntPtr e, int id, byte[] key, double value);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern double esp32emu_dev_get(IntPtr e, int id, byte[] key);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void esp32emu_dev_clear(IntPtr e);

        /// <summary>
        /// Lets callers encode a device key once and reuse it across repeated DevSet and DevGet
        /// calls.
        /// </summary>
        public static byte[] Key(string s) { return Utf8z(s); }

        /// <summary>
        /// The returned id is what DevSet, DevGet and DevAddBehind's hubId refer to.
        /// </summary>
        public int DevAddI2c(string type, int sdaGpio, int sclGpio, int addr)
        {
            return esp32emu_dev_add_i2c(_h, Utf8z(type), sdaGpio, sclGpio, addr);
        }

        /// <summary>
        /// Attaches a device on a channel of a hub added earlier, identified by the id that add
        /// returned.
        /// </summary>
        public int DevAddBehind(int hubId, int channel, string type, int addr)
        {
            return esp32emu_dev_add_behind(_h, hubId, channel, Utf8z(type), addr);
        }

        public void DevSet(int id, byte[] keyZ, double value) { esp32emu_dev_set(_h, id, keyZ, value); }
        public double DevGet(int id, byte[] keyZ) { return esp32emu_dev_get(_h, id, keyZ); }
        /// <summary>
        /// Removes the devices added through the calls above, so ids obtained before are no longer
        /// meaningful.
        /// </summary>
        public void DevClear() { esp32emu_dev_clear(_h); }

        #endregion
        /// <summary>
        /// Decodes the native byte count clamped to the buffer less its closing NUL, as NetStatus does;
        /// a negative count gives an empty string.
        /// </summary>
        public string DumpCpu(int core)
        {
            var buf = new byte[2048];
            int n = esp32emu_dump_cpu(_h, core, buf, buf.Length);
            return Encoding.UTF8.GetString(buf, 0, Math.Max(0, Math.Min(n, buf.Length - 1)));
        }

        /// <summary>
        /// Zeroing the handle after destroy makes a second Dispose do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_h != IntPtr.Zero)
            {
                esp32emu_destroy(_h);
                _h = IntPtr.Zero;
            }
        }

        #region Строки UTF-8

        /// <summary>
        /// Appends the terminator before encoding, so the native side gets a C string; a null
        /// argument becomes just the terminator.
        /// </summary>
        private static byte[] Utf8z(string s)
        {
            return Encoding.UTF8.GetBytes(s + "\0");
        }

        /// <summary>
        /// Reads a NUL-terminated UTF-8 string from native memory; a null pointer gives an empty
        /// string.
        /// </summary>
        private static string Utf8(IntPtr p)
        {
            if (p == IntPtr.Zero) return "";
            // The length is found one byte at a time up to the NUL, then exactly that many bytes
            // are copied and decoded.
            int len = 0;
            while (Marshal.ReadByte(p, len) != 0) len++;
            var b = new byte[len];
            Marshal.Copy(p, b, 0, len);
            return Encoding.UTF8.GetString(b);
        }

        #endregion
    }
}
