/*
 * Lists serial ports, turns a board number and firmware file into avrdude settings, and runs
 * avrdude to write the file to the board. Ports() asks WMI for devices named with a COM port and
 * flags boards and USB-UART bridges by the vendor ID in the DeviceID; it falls back to bare port
 * names. MakePlan checks the file, picks the image format from its extension, and fills a Plan
 * with chip, programmer, baud and reset mode; on failure it returns null and sets error. Flash
 * takes a port and a Plan, optionally resets the board into its bootloader, runs avrdude on a pool
 * thread and passes every output line to log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SchemeEditor.ArduinoEmu
{
    /// <summary>
    /// Прошивает плату через встроенный avrdude (лежит в ArduinoEmu\avrdude\).
    /// </summary>
    public static class ArduinoFlasher
    {
        /// <summary>
        /// The avrdude folder is ArduinoEmu\avrdude under the directory of this assembly; if that
        /// directory can't be found, "." is used, so paths become relative to the current
        /// directory.
        /// </summary>
        private static string Root
        {
            get
            {
                string here = Path.GetDirectoryName(typeof(ArduinoFlasher).Assembly.Location) ?? ".";
                return Path.Combine(here, "ArduinoEmu", "avrdude");
            }
        }

        public static string AvrdudePath  { get { return Path.Combine(Root, "avrdude.exe"); } }
        public static string ConfPath     { get { return Path.Combine(Root, "avrdude.conf"); } }

        // ------------------------------------------------------------------
        // Порты
        // ------------------------------------------------------------------

        public sealed class Port
        {
            public string Name = "";     // COM3
            public string Title = "";    // Arduino Uno (COM3)
            /// <summary>
            /// Arduino and UsbUart are set only by Ports(), from vendor IDs in the device's
            /// DeviceID; ports from the fallback list have both false.
            /// </summary>
            public bool   Arduino;       // USB_VID_2341/2A03 — прямо плата
            public bool   UsbUart;       // CH340/FTDI — мост к плате
            /// <summary>
            /// Text shown for a port; if both flags were set, only the board label appears.
            /// </summary>
            public override string ToString()
            {
                return Name + " — " + Title +
                       (Arduino ? "  (плата Arduino)" :
                        UsbUart  ? "  (мост USB-UART)" : "");
            }
        }

        /// <summary>COM-порты с описанием; платы и мосты USB-UART узнаются по VID.</summary>
        public static List<Port> Ports()
        {
            var list = new List<Port>();
            try
            {
                // Matches PnP devices whose display name contains "(COM", the way Windows names
                // serial ports.
                using (var s = new ManagementObjectSearcher(
                    "SELECT Name, DeviceID FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'"))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        string name = o["Name"] as string ?? "";
                        string dev  = (o["DeviceID"] as string ?? "").ToUpperInvariant();
                        // For a name such as "Arduino Uno (COM3)", Name becomes "COM3" and Title
                        // becomes "Arduino Uno"; names without a "(COMn)" part are skipped.
                        Match m = Regex.Match(name, @"\((COM\d+)\)");
                        if (!m.Success) continue;
                        list.Add(new Port
                        {
                            Name    = m.Groups[1].Value,
                            Title   = name.Replace(m.Value, "").Trim(),
                            Arduino = dev.Contains("VID_2341") || dev.Contains("VID_2A03"),
                            UsbUart = dev.Contains("VID_1A86") || dev.Contains("VID_10C4")
                                      || dev.Contains("VID_0403")
                        });
                    }
                }
            }
            catch { /* без подбора названий — хотя бы номера */ }
            // Used when WMI threw or matched nothing, so at least the port names are offered, with
            // neither flag set.
            if (list.Count == 0)
                foreach (string n in SerialPort.GetPortNames())
                    list.Add(new Port { Name = n, Title = "последовательный порт" });
            // Boards come first, then bridges, then the rest; within a group ports sort by the
            // number after the first three characters, so COM9 comes before COM10, and a
            // non-numeric tail sorts as 999.
            return list.OrderBy(p => p.Arduino ? 0 : p.UsbUart ? 1 : 2)
                       .ThenBy(p => { int k; return int.TryParse(p.Name.Substring(3), out k) ? k : 999; })
                       .ToList();
        }

        // ------------------------------------------------------------------
        // Образ: .hex / .elf / .bin
        // ------------------------------------------------------------------

        public sealed class Plan
        {
            public string Mcu;          // атрибут -p
            public string Programmer;   // атрибут -c
            public string File;
            /// <summary>
            /// The letters are avrdude's file format codes: Intel HEX, ELF and raw binary.
            /// </summary>
            public string Format;       // i | e | r
            public int    Baud;
            public bool   Touch1200;    // перевести плату в загрузчик, дёрнув порт на 1200 бод
            public string Describe()
            {
                return Path.GetFileName(File) + " → " + Mcu + ", " + Programmer +
                       " " + Baud + " бод" + (Touch1200 ? ", перезапуск в загрузчик касанием порта на 1200 бод" : "");
            }
        }

        /// <summary>
        /// Параметры прошивки по номеру платы. board: 0 Uno · 1 Nano · 2 Pro Mini 5 В ·
        /// 3 Pro Mini 3.3 В · 4 Mega 2560 · 5 Leonardo · 6 Micro.
        /// oldBootloader выбирает 57600 вместо 115200 для платы 1 (Nano со старым загрузчиком).
        /// </summary>
        public static Plan MakePlan(int board, string file, bool oldBootloader, out string error)
        {
            error = null;
            // Every failure path returns null with error set; on success error stays null.
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) { error = "файл прошивки не найден"; return null; }

            string ext = Path.GetExtension(file).ToLowerInvariant();
            // The extension check ignores case, so ".HEX" gives "i".
            string fmt = ext == ".hex" ? "i" : ext == ".elf" ? "e" : ext == ".bin" ? "r" : null;
            if (fmt == null) { error = "прошить можно .hex, .elf или .bin"; return null; }

            // образ с загрузчиком — его нельзя записать через загрузчик
            if (file.EndsWith(".with_bootloader.hex", StringComparison.OrdinalIgnoreCase))
            {
                // For "blink.ino.with_bootloader.hex" this looks for "blink.ino.hex" next to it
                // and uses that file instead; the format stays "i".
                string alt = file.Substring(0, file.Length - ".with_bootloader.hex".Length) + ".hex";
                if (File.Exists(alt)) file = alt;
                else { error = "образ с загрузчиком через загрузчик не пишется — нужен обычный .hex той же сборки"; return null; }
            }

            var p = new Plan { File = file, Format = fmt };
            // Only board 1 reads oldBootloader; boards 2 and 3 always use 57600 and board 0 always
            // uses 115200.
            switch (board)
            {
                case ArduinoNative.Uno: p.Mcu = "atmega328p"; p.Programmer = "arduino"; p.Baud = 115200; break;
                case ArduinoNative.Nano: p.Mcu = "atmega328p"; p.Programmer = "arduino"; p.Baud = oldBootloader ? 57600 : 115200; break;
                case ArduinoNative.ProMini5V: case ArduinoNative.ProMini3V3: p.Mcu = "atmega328p"; p.Programmer = "arduino"; p.Baud = 57600; break;
                case ArduinoNative.Mega: p.Mcu = "atmega2560";  p.Programmer = "wiring";  p.Baud = 115200; break;
                case ArduinoNative.Leonardo:
                // Both 32u4 boards must be reset into the bootloader before avrdude runs, so
                // Touch1200 is set here and handled in Flash.
                case ArduinoNative.Micro: p.Mcu = "atmega32u4";  p.Programmer = "avr109";  p.Baud = 57600; p.Touch1200 = true; break;
                default: error = "неизвестная плата"; return null;
            }
            return p;
        }

        // ------------------------------------------------------------------
        // Прошивка
        // ------------------------------------------------------------------

        /// <summary>
        /// Прошивает плату. Вывод avrdude идёт в log; код возврата — код avrdude,
        /// -1 — нет avrdude, -2 — не дождались порта в загрузчике после касания.
        /// </summary>
        public static Task<int> Flash(string port, Plan plan, Action<string> log)
        {
            // All work runs on a thread pool thread, so log is called off the caller's thread, and
            // also from the process's output threads.
            return Task.Run(() =>
            {
                // Returns -1 before any port is opened.
                if (!File.Exists(AvrdudePath))
                {
                    log("нет программы прошивки: " + AvrdudePath);
                    return -1;
                }

                string dev = port;

                if (plan.Touch1200)
                {
                    // ATmega32u4: на 1200 бод плата переходит в загрузчик; после касания
                    // её порт мог уже смениться, поэтому потом ищем появившийся порт.
                    string[] before = SerialPort.GetPortNames();
                    log("касание " + port + " на 1200 бод — плата уходит в загрузчик…");
                    try
                    {
                        // Opening the port at 1200 baud and then closing it is what resets the
                        // board into its bootloader. A failure to open is only logged, and the
                        // port search below still runs.
                        using (var s = new SerialPort(port, 1200))
                        {
                            s.Open();
                            s.DtrEnable = false;
                            Thread.Sleep(50);
                            s.Close();
                        }
                    }
                    catch (Exception e) { log("порт не открылся: " + e.Message); }

                    string found = null;
                    // Polls up to 40 times, 250 ms apart, about 10 s. The first port name that
                    // wasn't present before the reset is taken. From t = 9 (about 2.5 s in), the
                    // original port is accepted if it still exists.
                    for (int t = 0; t < 40 && found == null; t++)
                    {
                        Thread.Sleep(250);
                        string[] now = SerialPort.GetPortNames();
                        found = now.FirstOrDefault(n => !before.Contains(n));
                        // новый порт не появился, а прежний есть — считаем загрузчик на нём
                        if (found == null && t > 8 && now.Contains(port)) found = port;
                    }
                    // -2 means no bootloader port was found; avrdude is not started.
                    if (found == null)
                    {
                        log("загрузчик не появился — нажмите RESET на плате дважды и попробуйте снова");
                        return -2;
                    }
                    dev = found;
                    log("порт загрузчика: " + dev);
                }

                // Paths and the port are quoted because they may contain spaces. -D stops avrdude
                // erasing the chip first. Example: "-C…\avrdude.conf" -patmega328p -carduino
                // "-PCOM3" -b115200 -D "-Uflash:w:C:\fw\blink.hex:i".
                var args = new StringBuilder();
                args.Append("\"-C").Append(ConfPath).Append("\" ")
                    .Append("-p").Append(plan.Mcu).Append(" ")
                    .Append("-c").Append(plan.Programmer).Append(" ")
                    .Append("\"-P").Append(dev).Append("\" ")
                    .Append("-b").Append(plan.Baud).Append(" -D ")
                    .Append("\"-Uflash:w:").Append(plan.File).Append(':').Append(plan.Format).Append('"');
                log("avrdude " + args);

                // Both output streams are redirected and decoded as UTF-8 so each line can be
                // passed to log.
                var psi = new ProcessStartInfo(AvrdudePath, args.ToString())
                {
                    UseShellExecute        = false,
                    CreateNoWindow         = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError  = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding  = Encoding.UTF8
                };

                using (var proc = new Process { StartInfo = psi })
                {
                    // avrdude пишет прогресс в stderr; читаем оба потока, пока идёт запись
                    proc.OutputDataReceived += (s, e) => { if (e.Data != null) log(e.Data); };
                    proc.ErrorDataReceived  += (s, e) => { if (e.Data != null) log(e.Data); };
                    // The handlers are attached before Start, and the asynchronous reads begin
                    // only after Start.
                    proc.Start();
                    proc.BeginOutputReadLine();
                    proc.BeginErrorReadLine();
                    // Waits with no timeout. This overload also waits for the redirected streams
                    // to drain, so all output has reached log before ExitCode is returned.
                    proc.WaitForExit();
                    return proc.ExitCode;
                }
            });
        }
    }
}
