/*
 * Flashes real boards through esptool. Ports lists serial ports in the likely order of choice.
 * Plan checks an image and turns it into address and file pairs. CopyToEditor gathers a build's
 * files into the firmware folder. Flash runs esptool on a background task, logging every output
 * line and returning the exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Management;
using System.Text.RegularExpressions;

namespace SchemeEditor.Esp32Emu
{
    /// <summary>
    /// Прошивка реальной платы ESP32-S3 через esptool: тот же образ, что запускался в эмуляторе,
    /// с бутлоадером, таблицей разделов и boot_app0, если они лежат рядом.
    /// </summary>
    public static class FirmwareFlasher
    {
        /// <summary>esptool.exe в папке esptool рядом с DLL эмулятора.</summary>
        public static string EsptoolPath => Path.Combine(Path.GetDirectoryName(Esp32Native.DllPath) ?? ".", "esptool", "esptool.exe");

        /// <summary>COM-порты: сначала ESP32-S3 по USB, затем мосты USB-UART, затем прочие.</summary>
        public static List<Port> Ports()
        {
            var list = new List<Port>();
            try
            {
                // WMI lists plug-and-play devices whose name holds a bracketed COM port, which
                // gives both the port name and the USB device id.
                using var q = new ManagementObjectSearcher("SELECT Name, DeviceID FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");
                foreach (var m in q.Get())
                {
                    string name = m["Name"] as string ?? "", id = (m["DeviceID"] as string ?? "").ToUpperInvariant();
                    var match = Regex.Match(name, @"\((COM\d+)\)");
                    if (!match.Success) continue;
                    list.Add(new Port
                    {
                        Name = match.Groups[1].Value,
                        Title = name.Replace(match.Value, "").Trim(),
                        // USB-Serial/JTAG самого ESP32-S3 и распространённые мосты USB-UART.
                        Espressif = id.Contains("VID_303A"),
                        UsbUart = id.Contains("VID_1A86") || id.Contains("VID_10C4") || id.Contains("VID_0403"),
                    });
                }
            }
            catch { }
            // без WMI остаются только имена портов
            if (list.Count == 0) foreach (string n in System.IO.Ports.SerialPort.GetPortNames())
                list.Add(new Port { Name = n, Title = "последовательный порт" });
            // Ports sort by rank, then by port number as an integer, so COM10 follows COM9 instead
            // of COM1. A native ESP32-S3 port on COM10 still comes before a bridge on COM3.
            list.Sort((a, b) => Rank(a).CompareTo(Rank(b)) != 0 ? Rank(a).CompareTo(Rank(b)) : Num(a.Name).CompareTo(Num(b.Name)));
            return list;
        }
        static int Rank(Port p) => p.Espressif ? 0 : p.UsbUart ? 1 : 2;
        /// <summary>
        /// The number is read after the first three characters. A tail that is not an integer gets
        /// 999 and sorts last within its rank.
        /// </summary>
        static int Num(string n) => int.TryParse(n.Substring(3), out int v) ? v : 999;

        /// <summary>Что и по каким адресам: бутлоадер, таблица разделов, boot_app0, приложение.</summary>
        public static List<KeyValuePair<uint, string>> Plan(string image, out string error)
        {
            error = null;
            var plan = new List<KeyValuePair<uint, string>>();
            if (string.IsNullOrEmpty(image) || !File.Exists(image)) { error = "образ прошивки не найден"; return null; }
            string dir = Path.GetDirectoryName(image) ?? ".", name = Path.GetFileName(image);
            // An .elf is replaced by its sibling build output, preferring the merged image:
            // app.ino.elf maps to app.ino.merged.bin, then to app.ino.bin.
            if (name.EndsWith(".elf", StringComparison.OrdinalIgnoreCase))
            {
                // .elf не прошивается — берём .bin из той же сборки
                string merged = image.Substring(0, image.Length - 4) + ".merged.bin", part = image.Substring(0, image.Length - 4) + ".bin";
                image = File.Exists(merged) ? merged : File.Exists(part) ? part : null;
                if (image == null) { error = ".elf прошить нельзя — рядом нет .bin из той же сборки"; return null; }
                name = Path.GetFileName(image);
            }
            var head = new byte[4];
            using (var f = File.OpenRead(image)) f.Read(head, 0, 4);
            // Files whose first byte is not 0xE9 are rejected before anything is planned.
            if (head[0] != 0xE9) { error = "это не образ ESP (нет заголовка 0xE9)"; return null; }
            // A merged image is written alone from address 0.
            if (name.EndsWith(".merged.bin", StringComparison.OrdinalIgnoreCase)) { plan.Add(new KeyValuePair<uint, string>(0, image)); return plan; }
            // Companions are found from the stem: app.ino.bin looks for app.ino.bootloader.bin and
            // app.ino.partitions.bin. A missing part is left out, and the application is always
            // added last.
            string stem = image.Substring(0, image.Length - 4);
            if (File.Exists(stem + ".bootloader.bin")) plan.Add(new KeyValuePair<uint, string>(0x0000, stem + ".bootloader.bin"));
            if (File.Exists(stem + ".partitions.bin")) plan.Add(new KeyValuePair<uint, string>(0x8000, stem + ".partitions.bin"));
            if (File.Exists(Path.Combine(dir, "boot_app0.bin"))) plan.Add(new KeyValuePair<uint, string>(0xe000, Path.Combine(dir, "boot_app0.bin")));
            plan.Add(new KeyValuePair<uint, string>(0x10000, image));
            return plan;
        }

        /// <summary>Папка firmware рядом с DLL эмулятора.</summary>
        public static string FirmwareFolder => Path.Combine(Path.GetDirectoryName(Esp32Native.DllPath) ?? ".", "firmware");

        /// <summary>
        /// Копирует образ и файлы той же сборки (бутлоадер, таблица разделов, boot_app0, .elf) в папку
        /// firmware и возвращает путь к копии образа.
        /// </summary>
        public static string CopyToEditor(string file)
        {
            string folder = FirmwareFolder;
            Directory.CreateDirectory(folder);
            string dir = Path.GetDirectoryName(Path.GetFullPath(file)) ?? ".";
            // Both folders are compared without case or trailing separator. An image already
            // inside the firmware folder is returned as is, with nothing copied.
            if (string.Equals(Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar),
                              StringComparison.OrdinalIgnoreCase))
                return file; // уже собрано сюда
            string stem0 = Path.GetFileName(file);
            // Only the first matching suffix is stripped. Trying .merged.bin before .bin makes
            // x.merged.bin yield x rather than x.merged.
            foreach (string ext in new[] { ".merged.bin", ".bin", ".elf" })
                if (stem0.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) { stem0 = stem0.Substring(0, stem0.Length - ext.Length); break; }
            // Набор той же сборки копируется под теми же именами.
            foreach (string ext in new[] { ".merged.bin", ".bin", ".bootloader.bin", ".partitions.bin", ".elf" })
            {
                string from = Path.Combine(dir, stem0 + ext);
                // Existing copies are overwritten, so the folder holds the latest build under
                // these names.
                if (File.Exists(from)) File.Copy(from, Path.Combine(folder, stem0 + ext), true);
            }
            string boot = Path.Combine(dir, "boot_app0.bin");
            if (File.Exists(boot)) File.Copy(boot, Path.Combine(folder, "boot_app0.bin"), true);
            return Path.Combine(folder, Path.GetFileName(file));
        }

        public static Task<int> Flash(string port, List<KeyValuePair<uint, string>> plan, Action<string> log)
        {
            return Task.Run(() =>
            {
                string esptool = EsptoolPath;
                // A missing esptool is reported through the log and signalled by -1 instead of an
                // exception.
                if (!File.Exists(esptool)) { log("нет программы прошивки: " + esptool); return -1; }
                var args = new System.Text.StringBuilder();
                // Quotes are stripped from the port name so it cannot break the quoted argument.
                args.Append("--chip esp32s3 --port \"").Append(port?.Replace("\"", "")).Append("\" --baud 921600 --before default-reset --after hard-reset write-flash -z");
                // Each address is written as unpadded hex, e.g. 0x10000, followed by the quoted
                // file path.
                foreach (var p in plan) args.Append(" 0x").Append(p.Key.ToString("X")).Append(" \"").Append(p.Value).Append('"');
                log("esptool " + args);
                var psi = new System.Diagnostics.ProcessStartInfo(esptool, args.ToString())
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8, StandardErrorEncoding = System.Text.Encoding.UTF8,
                };
                using var p2 = new System.Diagnostics.Process { StartInfo = psi };
                p2.OutputDataReceived += (s, e) => { if (e.Data != null) log(e.Data); };
                p2.ErrorDataReceived += (s, e) => { if (e.Data != null) log(e.Data); };
                p2.Start();
                p2.BeginOutputReadLine();
                p2.BeginErrorReadLine();
                // The parameterless wait also lets the asynchronous readers drain, so every output
                // line is logged before the exit code is returned.
                p2.WaitForExit();
                return p2.ExitCode;
            });
        }

        public sealed class Port
        {
            public string Name = "", Title = "";
            public bool Espressif, UsbUart;
            public override string ToString() => Name + " — " + Title + (Espressif ? "  (ESP32-S3, похоже на CoreS3)" : UsbUart ? "  (мост USB-UART)" : "");
        }
    }
}
